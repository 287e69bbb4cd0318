/*
 * Runs a local HTTP proxy and a PAC-script server inside a native proxy library, and routes
 * proxied traffic through VPN tunnels, one per deployed site. The constructor configures the
 * native proxy from the current OS proxy settings and starts its blocking loop on a background
 * thread. Deploy and Restart call Redeploy, which starts one connecting thread per site. Each
 * connected site is registered as a native gateway with its routes, then DNS and PAC settings are
 * pushed. Native callbacks reach back into managed objects through GCHandle pointers. Logout tears
 * down gateways and restores or overrides the OS proxy settings.
 */
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Vpn;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Proxy
{
    public class ProxyVpnDevice : IVpnDevice
    {
        public event OnProxySiteStatusChangedDelegate? OnSiteStatusChanged;
        public event OnProxyControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
        public event OnProxyControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;
        /// <summary>
        /// Per-site status table handed to OnSiteStatusChanged; also used as the lock object for
        /// every read or write of its Statuses.
        /// </summary>
        private readonly Client.Logic.Components.Sites.Types.Sites _sites = new();
        private VpnDeployment? _vpnDeployment;
        /// <summary>
        /// Connected sites that are registered as native gateways, keyed by site name and locked on
        /// itself; SendToServer looks up contract.SiteId in this same dictionary.
        /// </summary>
        private readonly Dictionary<string, VpnProxySite> _vpnProxySites = new();

        /// <summary>
        /// Guards only the _redeploying flag, so Restart can test and set it in one step; the
        /// redeploy work itself runs outside the lock.
        /// </summary>
        private readonly object _redeployLock = new();
        /// <summary>
        /// True while Deploy or Restart is rebuilding sites; VpnProxySiteClose reads it to skip its
        /// own reconnect during a rebuild.
        /// </summary>
        private bool _redeploying;

        /// <summary>
        /// Native proxy instance created in the constructor and passed to every sdp_proxy_* call;
        /// the route methods do nothing while it is zero.
        /// </summary>
        private readonly nint _proxyPtr;
        private readonly Thread _sdpProxyThread;
        /// <summary>
        /// _currentPacScript holds the OS PAC script captured at construction; _enforcePacScript
        /// holds the last policy PAC script pushed, so an unchanged script is not sent again.
        /// </summary>
        private string _currentPacScript = string.Empty;
        private string _enforcePacScript = string.Empty;
        private bool _proxyRunning = false;
        /// <summary>
        /// Cleared by Logout so ReconnectSite returns early and retry loops in ConnectSite exit;
        /// Redeploy sets it again.
        /// </summary>
        private bool _keepConnecting = true;
        /// <summary>
        /// Count of ConnectSite threads still running, changed with Interlocked; Redeploy polls it
        /// to decide how long to wait for the first site.
        /// </summary>
        private int _connectingSites;
        /// <summary>
        /// Static because ProxyPacUpdated is a static native callback with no instance parameter;
        /// the last constructed device sets it for all instances.
        /// </summary>
        private static IProxyAutoConfig? _proxyAutoConfig;

        /// <summary>
        /// Inputs of the last accepted deployment, compared in Deploy to skip unchanged ones; _p12
        /// and _ca are also the credentials ConnectSite passes to each site.
        /// </summary>
        private string? _jsonDeployment;
        private string? _p12;
        private string? _ca;
        private string? _ip4;
        private string? _ip6;

        /// <summary>
        /// The delegates stay in static fields so they remain reachable while native code holds
        /// their function pointers; a delegate collected by the GC would leave the native side
        /// calling freed code.
        /// </summary>
        private static readonly SdpProxyWrapper.VpnCtrlCallback vpnCtrlCallback = VpnProxySiteHandlerControlPacket;
        private static readonly SdpProxyWrapper.VpnCloseCallback vpnCloseCallback = VpnProxySiteClose;
        private static readonly SdpProxyWrapper.ProxyLogCallback proxyLogCallback = ProxyLog;
        private static readonly SdpProxyWrapper.ProxyErrorCallback proxyErrorCallback = ProxyError;
        private static readonly SdpProxyWrapper.ProxyPacCallback proxyPacCallback = ProxyPacUpdated;
        /// <summary>
        /// OS proxy settings read at construction, with any stale local PAC URL already cleared;
        /// Logout restores them unless policy asks to keep its PAC URL.
        /// </summary>
        private static OsProxyConfig? _currentOsProxyConfig = null;
        private const string _debugName = "VPN Proxy Device";

        public ProxyVpnDevice(IProxyAutoConfig? proxyAutoConfig = null, string listenHost = "localhost", ushort listenPort = 3128, ushort listenPacScriptPort = 3198, sbyte maxListenPorts = 10)
        {
            // Handle to this device, passed as the context pointer of the native error callback.
            var propertyHandle = GCHandle.Alloc(this);

            _proxyPtr = SdpProxyWrapper.sdp_proxy_new();
            SdpProxyWrapper.sdp_proxy_set_listen_host(_proxyPtr, listenHost);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_host(_proxyPtr, listenHost);

            // Each listener gets a base port and a count; the native side may use any port in that
            // range, for example 3128 with a count of 10.
            SdpProxyWrapper.sdp_proxy_set_listen_port_range(_proxyPtr, listenPort, maxListenPorts);
            SdpProxyWrapper.sdp_proxy_set_pac_listen_port_range(_proxyPtr, listenPacScriptPort, maxListenPorts);
            // The current managed log level is passed so the native side can filter before calling
            // ProxyLog.
            SdpProxyWrapper.sdp_proxy_set_logcallback(_proxyPtr, proxyLogCallback, (int)Debug.Log.Level);
            SdpProxyWrapper.sdp_proxy_set_errorcallback(_proxyPtr, proxyErrorCallback, GCHandle.ToIntPtr(propertyHandle));
            SdpProxyWrapper.sdp_proxy_set_paccallback(_proxyPtr, proxyPacCallback);
            _proxyRunning = false;

            _proxyAutoConfig = proxyAutoConfig ?? new NullProxyAutoConfig();
            _currentOsProxyConfig = _proxyAutoConfig.GetOsProxyConfig();

            if (_currentOsProxyConfig.AutoConfigUrl.StartsWith($"http://{listenHost}:{listenPacScriptPort}/")) //This is a previously set pac url by us
            {
                _currentOsProxyConfig.AutoConfigUrl = "";
                _currentOsProxyConfig.IsAutoConfigUrlEnabled = false;
                _proxyAutoConfig.SetOsProxyConfig(_currentOsProxyConfig);
            }

            // The PAC script the OS was already using is handed to the native proxy as its current
            // script.
            _currentPacScript = _currentOsProxyConfig.GetProxyAutoConfigScript();
            SdpProxyWrapper.sdp_proxy_set_current_pac_script(_proxyPtr, _currentPacScript);

            // A fixed upstream proxy is set only when the HTTP proxy is enabled and it is the only
            // proxy configured.
            if (_currentOsProxyConfig.HttpProxy.IsEnabled && _currentOsProxyConfig.TotalProxies == 1)
            {
                Log.Info($"Setting default proxy to use: {_currentOsProxyConfig.HttpProxy.Server}:{_currentOsProxyConfig.HttpProxy.Port}");
                SdpProxyWrapper.sdp_proxy_set_default_proxy(_proxyPtr, _currentOsProxyConfig.HttpProxy.Server + ":" + _currentOsProxyConfig.HttpProxy.Port);
            }

            if (!string.IsNullOrEmpty(_currentOsProxyConfig.ProxyOverride))
            {
                // The OS bypass list is split on semicolons; the "<local>" marker is skipped and
                // every other entry is passed unchanged to the native side as a no-proxy regular
                // expression.
                string[] proxyOverrides = _currentOsProxyConfig.ProxyOverride.Split([';']);
                foreach (var proxyOverride in proxyOverrides)
                {
                    if (proxyOverride != "<local>")
                    {
                        Log.Info($"Not using any proxy for hostnames or IPs matching: {proxyOverride}");
                        SdpProxyWrapper.sdp_proxy_add_noproxy_regexp(_proxyPtr, proxyOverride);
                    }
                }
            }

            Log.Info("Running Evsatix Sdp Proxy");
            // The native run call blocks, so it gets its own background thread, which does not
            // keep the process alive.
            _sdpProxyThread = new Thread(SdpProxyLoop)
            {
                IsBackground = true
            };
            _sdpProxyThread.Start();
        }

        /// <summary>
        /// Stops the native loop only when it is running; Join waits for SdpProxyLoop to return
        /// before the native object is freed.
        /// </summary>
        ~ProxyVpnDevice()
        {
            if (_proxyRunning && _proxyPtr != IntPtr.Zero)
            {
                Log.Info("Stopping SdpProxy Loop Thread.");
                SdpProxyWrapper.sdp_proxy_stop(_proxyPtr);
                Log.Info("Waiting for SdpProxy loop thread to stop.");
                _sdpProxyThread.Join();
                SdpProxyWrapper.sdp_proxy_free(_proxyPtr);
                Log.Info("SdpProxy loop thread stopped.");
            }
        }

        /// <summary>
        /// Native control-channel callback; param is the GCHandle to the VpnProxySite allocated in
        /// ConnectSite. The len bytes at buf are copied into a managed array before the site
        /// handles them.
        /// </summary>
        protected static void VpnProxySiteHandlerControlPacket(long id, nint buf, int len, nint param)
        {
            var proxyHandle = GCHandle.FromIntPtr(param);
            var proxySite = (VpnProxySite)proxyHandle.Target;
            Log.Debug($"Vpn Control Packet Received on site: '{proxySite.Name}' ControlPacketLen: {len}");
            byte[] pkt = new byte[len];
            Marshal.Copy(buf, pkt, 0, len);
            proxySite.HandleControlPacket(pkt, len, true);
        }

        /// <summary>
        /// Native close callback; param is the GCHandle to this device allocated in ConnectSite,
        /// and id is the gateway id returned by sdp_proxy_add_gateway.
        /// </summary>
        protected static void VpnProxySiteClose(long id, nint param)
        {
            if (param == IntPtr.Zero)
                return;
            var vpnDeviceHandle = GCHandle.FromIntPtr(param);
            var vpnDevice = (ProxyVpnDevice)vpnDeviceHandle.Target;
            var site = vpnDevice.GetProxySiteByVpnId(id);
            // During a rebuild, Redeploy and Restart already close and reconnect sites, so a close
            // reported then is not acted on here; an unknown id is ignored too.
            if (!vpnDevice.IsRedeploying && site != null)
            {
                Log.Info("Vpn Site '" + site.Name + "' closed. Reconnecting.");
                vpnDevice.SetSiteStatus(site.Name!, "", "", "", VpnSiteStatus.Down, VpnErrorCode.None);
                vpnDevice.ReconnectSite(site);
            }
        }

        /// <summary>
        /// The context pointer is accepted but not used; only the message is logged.
        /// </summary>
        protected static void ProxyError(string message, nint param)
        {
            Log.Error(_debugName.CreateCallerLog("Error: " + message));
        }

        /// <summary>
        /// Maps the native integer level onto LogLevel; a value outside the known levels is logged
        /// as a warning that includes the message.
        /// </summary>
        protected static void ProxyLog(string message, int level)
        {
            Debug.LogLevel lv = (LogLevel)level;
            switch (lv)
            {
                case LogLevel.Debug: Log.Debug(_debugName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Dump:  Log.Dump(_debugName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Error: Log.Error(_debugName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Fatal: Log.Fatal(_debugName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Info:  Log.Info(_debugName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Trace: Log.Trace(_debugName.CreateCallerLog(message ?? "")); break;
                case LogLevel.Warn:  Log.Warn(_debugName.CreateCallerLog(message ?? "")); break;
                default: Log.Warn(_debugName.CreateCallerLog("Invalid Log Level. Message: " + message)); break;
            }
        }

        /// <summary>
        /// Called when the native PAC server reports its URL; the OS is pointed at that URL, and an
        /// empty URL leaves the settings alone.
        /// </summary>
        protected static void ProxyPacUpdated(string pacurl)
        {
            if (!string.IsNullOrEmpty(pacurl))
            {
                Log.Info("Updating per-user proxy settings to PAC Url: " + pacurl);
                var OsProxyConfig = new OsProxyConfig
                {
                    AutoConfigUrl = pacurl,
                    IsAutoConfigUrlEnabled = true
                };
                _proxyAutoConfig?.SetOsProxyConfig(OsProxyConfig);
            }
        }

        /// <summary>
        /// Linear scan matching the native gateway id, under the sites lock; returns null when no
        /// registered site has that id.
        /// </summary>
        public VpnProxySite? GetProxySiteByVpnId(long id)
        {
            lock (_vpnProxySites)
            {
                foreach (var item in _vpnProxySites)
                {
                    if (item.Value.ProxySiteId == id)
                    {
                        return item.Value;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Null-forgiving accessors: both are null before a deployment and after Logout.
        /// </summary>
        public string Ip6 => _ip6!;

        public string Ip4 => _ip4!;

        public bool IsRedeploying => _redeploying;

        /// <summary>
        /// Reports success without writing anything; site traffic goes through the native proxy,
        /// which receives each site's tunnel in sdp_proxy_add_gateway.
        /// </summary>
        public bool WritePacket(byte[] pkt, int len)
        {
            Log.Info("WritePacket: Do Nothing");
            return true;
        }

        public void Connect()
        {
        }

        /// <summary>
        /// Ignored when no deployment is active. One status can expand into several table entries,
        /// and the event fires while _sites is still locked.
        /// </summary>
        public void SetSiteStatus(string site, string? gatewayId, string? gatewayHost, string? gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode)
        {
            if (_vpnDeployment == null)
            {
                return;
            }
            Log.Info($"Update Site Status '{site}' - Status: {status}");
            lock (_sites)
            {
                var statuses = SiteConfigToDeploy.ConvertToSiteStatus(site, gatewayId, gatewayHost, gatewayIp, status, vpnErrorCode);
                foreach (var s in statuses)
                {
                    _sites.Statuses[s.Key] = s.Value;
                }
                OnSiteStatusChanged?.Invoke(_sites, _ip4!, _ip6!);
            }
        }

        public void Deploy(string deploymentJson, string p12, string ca)
        {
            // All three inputs are required; a missing one is logged and dropped.
            if (deploymentJson is null || p12 is null || ca is null)
            {
                Log.Warn("Got bad deployment " + deploymentJson + " * " + ca);
                return;
            }
            // Unchanged strings skip parsing; after parsing, an equal deployment is skipped as
            // well, so reformatted but identical JSON does not trigger a rebuild.
            if ((_vpnDeployment != null) && (deploymentJson == _jsonDeployment) && (p12 == _p12) && (ca == _ca))
            {
                return;
            }
            var newDeployment = Serializer.ToObject<VpnDeployment>(deploymentJson);

            if (newDeployment!.Equals(_vpnDeployment))
            {
                return;
            }

            // Redeploy runs on the calling thread, so the flag stays set until every site thread
            // has started and the wait in Redeploy ends; finally clears it even if Redeploy
            // throws.
            lock (_redeployLock)
            {
                _redeploying = true;
            }

            try
            {
                _p12 = p12;
                _ca = ca;
                _jsonDeployment = deploymentJson;
                _vpnDeployment = newDeployment;
                Redeploy();
            }
            finally
            {
                lock (_redeployLock)
                {
                    _redeploying = false;
                }

            }
        }

        public void SendToServer(VpnDriverControlChannelMessageContract contract)
        {
            // Only for logging: the value of any claimsToken, entitlementToken or
            // untrustedClaimsToken property becomes "*", for example "claimsToken":"abc" becomes
            // "claimsToken":"*". The message actually sent is serialized separately from
            // contract.Message.
            string messageAsString = Regex.Replace(Serializer.ToJson(contract), @"""(claimsToken|entitlementToken|untrustedClaimsToken)""[^""]*""[^""]*""", @"""$1"":""*""");
            var sent = false;
            lock (_vpnProxySites)
            {
                if (_vpnProxySites.TryGetValue(contract.SiteId, out var site))
                {
                    Log.Debug($"SendToServer / {site.Name} : {messageAsString}");
                    sent = site.SendTo(Serializer.ToJson(contract.Message));
                }
            }
            // Both a site that is not registered and a failed send raise the error event with the
            // site id.
            if (!sent)
            {
                OnControlChannelErrorReceived?.Invoke(contract.SiteId);
            }
        }

        /// <summary>
        /// Delivers a reply from a site to listeners: the text is parsed as JSON and raised with
        /// the site name.
        /// </summary>
        public void SendTo(string site, string msg)
        {
            Log.Debug("SendTo reply " + msg);
            JsonNode? message = Serializer.ToObject<JsonNode>(msg);
            OnControlChannelMessageReceived?.Invoke(site, message!);
        }

        /// <summary>
        /// Returns at once if a rebuild is already running; otherwise sets the flag and rebuilds on
        /// a new thread.
        /// </summary>
        public void Restart()
        {
            Log.Info("Restarting connection with all sites");
            lock (_redeployLock)
            {
                if (_redeploying)
                {
                    return;
                }
                _redeploying = true;
            }

            Thread redeployThread = new(() =>
            {
                try
                {
                    // With false, Logout only logs; the actual teardown happens in Redeploy
                    // through sdp_proxy_reset. Redeploy(false) keeps the current status entries
                    // instead of recreating them.
                    Logout(false);
                    Thread.Sleep(1000);
                    Redeploy(false);
                }
                finally
                {
                    lock (_redeployLock)
                    {
                        _redeploying = false;
                    }
                }

            });
            redeployThread.Start();
        }

        public void Logout(bool undeploy = true)
        {
            Log.Info($"Logout undeploy={undeploy}");
            // Deployment and credentials are cleared and _keepConnecting is set false before sites
            // are closed, so pending ConnectSite loops stop instead of reconnecting.
            if (undeploy && (_vpnDeployment != null))
            {
                var lastDeployment = _vpnDeployment;
                _vpnDeployment = null;
                _p12 = null;
                _ca = null;
                _jsonDeployment = null;
                _ip4 = null;
                _ip6 = null;
                _keepConnecting = false;
                lock (_vpnProxySites)
                {
                    Log.Debug("Sites Logout");
                    foreach (var site in lastDeployment?.Sites ?? [])
                    {
                        if (_vpnProxySites.ContainsKey(site.Name))
                        {
                            var sp = _vpnProxySites[site.Name];
                            if (sp != null)
                            {
                                Log.Info("Unregistering site '" + site.Name + "' from SdpProxy");
                                // Each gateway is removed from the native proxy first, then there
                                // is a 500 ms pause before the site logs out and its tunnel
                                // closes.
                                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, sp.ProxySiteId);
                                Thread.Sleep(500);
                                sp.Logout();
                                sp.CloseTunnel(true);
                            }
                        }
                    }
                    _vpnProxySites.Clear();
                }

                // Runs after _ip4 and _ip6 are cleared, so the event carries null addresses; the
                // status table is emptied afterwards.
                MarkAllSitesDown();

                lock (_sites)
                {
                    _sites.Statuses.Clear();
                }

                // When policy asks to persist its PAC URL, the OS keeps pointing at it; otherwise
                // the settings saved at construction are restored.
                if (lastDeployment.ProxyAutoConfigUrlPersist && !string.IsNullOrEmpty(lastDeployment.ProxyAutoConfigUrl))
                {
                    Log.Info("Leaving policy enforced settings to Proxy Auto Config Url: '" + lastDeployment.ProxyAutoConfigUrl + "'");
                    var OsProxyConfig = new OsProxyConfig
                    {
                        IsAutoConfigUrlEnabled = true,
                        AutoConfigUrl = lastDeployment.ProxyAutoConfigUrl
                    };
                    _proxyAutoConfig?.SetOsProxyConfig(OsProxyConfig);
                }
                else
                {
                    Log.Info("Restoring OS Proxy Settings.");
                    _proxyAutoConfig?.SetOsProxyConfig(_currentOsProxyConfig!);
                }
            }
            Log.Info("Logout finished");
        }

        /// <summary>
        /// Resets every status entry to "disconnected" with no host, IP or error, then notifies
        /// listeners while still holding the lock.
        /// </summary>
        private void MarkAllSitesDown()
        {
            lock (_sites)
            {
                foreach (var element in _sites.Statuses)
                {
                    element.Value.Host = null;
                    element.Value.Ip = null;
                    element.Value.Status = "disconnected";
                    element.Value.VpnErrorCode = VpnErrorCode.None;
                }
                OnSiteStatusChanged?.Invoke(_sites, _ip4!, _ip6!);
            }
        }

        /// <summary>
        /// Rebuilds every site from _vpnDeployment, then configures DNS and the PAC script.
        /// newSites true recreates one empty status entry per deployed site; Restart passes false
        /// to keep the existing entries.
        /// </summary>
        private void Redeploy(bool newSites = true)
        {
            if (_vpnDeployment is null)
            {
                Log.Warn("Deploy nothing");
                return;
            }

            lock (_sites)
            {
                if (newSites)
                {
                    _sites.Statuses.Clear();
                    foreach (var deploySite in _vpnDeployment.Sites)
                    {
                        _sites.Statuses[deploySite.Name] = new SiteStatus();
                    }
                }
            }

            Log.Info($"Deploying {_vpnDeployment.Sites.Count} sites");

            string? ip4 = null;
            string? ip6 = null;
            _keepConnecting = true;

            // Existing gateways are dropped in one sdp_proxy_reset, and their tunnels are closed
            // before new site objects replace them.
            if (_vpnProxySites.Count > 0)
            {
                SdpProxyWrapper.sdp_proxy_reset(_proxyPtr);
                lock (_vpnProxySites)
                {
                    foreach (var sp in _vpnProxySites.Values)
                    {
                        sp.Logout();
                        sp.CloseTunnel(false);
                    }
                    _vpnProxySites.Clear();
                }
            }

            // Each ReconnectSite starts a background connect thread. The device addresses are the
            // first non-null Ip4 and Ip6 found across the sites in deployment order.
            foreach (var site in _vpnDeployment.Sites)
            {
                ip4 ??= site.Ip4;
                ip6 ??= site.Ip6;
                Log.Info($"Site '{site.Name}' Dynamic routes: {site.EntitlementBasedRouting}");
                VpnProxySite proxySite = new(site, this);
                ReconnectSite(proxySite);
                _ip4 = ip4;
                _ip6 = ip6;
            }

            Log.Info("Allocated IPv4: " + _ip4 + " IPv6: " + _ip6);

            // Polls every 500 ms, always at least once, until one site has registered or no
            // connect thread is left; sites that connect later are added while DNS setup
            // continues.
            bool empty = true;
            do
            {
                lock (_vpnProxySites)
                {
                    empty = (_vpnProxySites.Count == 0);
                }
                Thread.Sleep(500);
            } while (empty && _connectingSites > 0);

            bool hasDnsSearchDomain = false;
            List<string> mainDns = [];
            List<string> specificDns = [];

            // Only entries without a colon, meaning IPv4 servers, are added, and only when some
            // site supplied an IPv4 address.
            foreach (var entry in _vpnDeployment.DnsServers ?? [])
            {
                if ((entry.IndexOf(':') == -1) && (_ip4 != null))
                {
                    SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, entry);
                    mainDns.Add(entry);
                    Log.Info("Default DNS Server: " + entry);
                }
            }

            foreach (var entry in _vpnDeployment.SearchDomains ?? [])
            {
                string dnsIp = string.Empty;
                string domain = entry;
                if (entry.StartsWith("dns.server."))
                {
                    hasDnsSearchDomain = true;
                    var startsAt = "dns.server.".Length;
                    if (entry.IndexOf(':', startsAt) == -1)
                    {//ipv4
                        int at = 0;
                        var offset = startsAt;
                        while (at < 4 && (offset = entry.IndexOf('.', offset + 1)) != -1)
                            at++;
                        domain = entry[(offset + 1)..];
                        dnsIp = entry.Substring(startsAt, offset - startsAt);
                        specificDns.Add(entry);
                    }
                    else
                    {//ipv6
                        // For IPv6 the address ends at the first dot after the prefix, for example
                        // "dns.server.fd00::1.corp" gives "fd00::1" and "corp"; with no dot the
                        // entry is rejected.
                        var offset = entry.IndexOf('.', startsAt);
                        if (offset != -1)
                        {
                            domain = entry[(offset + 1)..];
                            dnsIp = entry.Substring(startsAt, offset - startsAt);
                            specificDns.Add(entry);
                        }
                        else
                        {
                            domain = string.Empty;
                            Log.Warn("Invalid DNS Search Domain: " + entry);
                        }
                    }
                }
                if (domain != string.Empty)
                {
                    // A domain of "default" with a server adds that server as a main DNS server,
                    // "nxdomain" with a server is skipped, and everything else becomes a search
                    // domain.
                    if (domain == "default" && dnsIp != string.Empty)
                    {
                        Log.Info("Found special DNS domain .default");
                        Log.Info("Default DNS Server: " + dnsIp);
                        SdpProxyWrapper.sdp_proxy_add_dns_server(_proxyPtr, dnsIp);
                        mainDns.Add(dnsIp);
                    }
                    else if (domain == "nxdomain" && dnsIp != string.Empty)
                    {
                        Log.Info("Skipping special DNS domain .nxdomain");
                    }
                    else
                    {
                        SdpProxyWrapper.sdp_proxy_add_dns_search_domain(_proxyPtr, domain);
                        if (dnsIp != string.Empty)
                        {
                            Log.Info("DNS Server " + dnsIp + " will be used for Domain: " + domain);
                        }
                        else
                        {
                            Log.Info("DNS Domain " + domain + " added");
                        }
                    }
                }
            }

            // The main list holds server IPs, while the specific list holds the full dns.server
            // entries; the rewriter is configured only when such an entry was seen.
            var mainDnsStr = string.Join(',', mainDns);
            var specificDnsStr = string.Join(',', specificDns);
            if (hasDnsSearchDomain)
            {
                SdpProxyWrapper.sdp_proxy_setup_dns_rewriter(_proxyPtr, mainDnsStr, specificDnsStr);
            }

            // The policy PAC script is fetched from its URL and pushed only when its content
            // changed; with no policy URL the cached script is cleared so a later one is always
            // pushed.
            if (!string.IsNullOrEmpty(_vpnDeployment.ProxyAutoConfigUrl))
            {
                Log.Info("Using Proxy Auto Config URL from policy: " + _vpnDeployment.ProxyAutoConfigUrl);
                var pacOsProxyConfig = new OsProxyConfig
                {
                    IsAutoConfigUrlEnabled = true,
                    AutoConfigUrl = _vpnDeployment.ProxyAutoConfigUrl
                };
                var pacScriptFile = pacOsProxyConfig.GetProxyAutoConfigScript();
                Log.Debug("Pac File Content " + pacScriptFile);
                if (_enforcePacScript != pacScriptFile)
                {
                    SdpProxyWrapper.sdp_proxy_update_current_pac_script(_proxyPtr, pacScriptFile);
                    _enforcePacScript = pacScriptFile;
                }
            }
            else
            {
                _enforcePacScript = string.Empty;
            }
        }

        /// <summary>
        /// Skipped once Logout has stopped connections. A site that already has a gateway id has
        /// its gateway removed and tunnel closed before connecting again.
        /// </summary>
        public void ReconnectSite(VpnProxySite site)
        {
            if (!_keepConnecting)
            {
                return;
            }

            if (site.ProxySiteId != -1)
            {
                SdpProxyWrapper.sdp_proxy_del_gateway(_proxyPtr, site.ProxySiteId);
                Thread.Sleep(500);
                site.ProxySiteId = -1;
                site.CloseTunnel(true);
                Log.Info("Reconnecting to Site: '" + site.Name + "'");
            }
            // The counter rises before the thread starts so Redeploy's wait sees it, and it falls
            // when ConnectSite returns, whether the site connected or gave up. The 50 ms sleep
            // staggers thread starts.
            Interlocked.Increment(ref _connectingSites);
            Thread connect = new(() => { ConnectSite(site); Interlocked.Decrement(ref _connectingSites); })
            {
                IsBackground = true
            };
            connect.Start();
            Thread.Sleep(50);
        }

        /// <summary>
        /// Retries every 2 seconds while _keepConnecting is set, stopping on success or on a
        /// certificate, server name or revocation error. Returns at once when no deployment is
        /// active.
        /// </summary>
        private void ConnectSite(VpnProxySite site)
        {
            var CurrentDeployment = _vpnDeployment;
            if (CurrentDeployment == null)
            {
                Log.Info("Deployment had been aborted. Aborting connection to site " + site.Name);
                return;
            }
            while (_keepConnecting)
            {
                var errorCode = site.Connect(_p12!, _ca!);
                if (errorCode == VpnErrorCode.None)
                {
                    Log.Info("Site '" + site.Name + "' connected. Registering in SdpProxy");
                    // Two handles are allocated: the site handle is the context for control
                    // packets, and the device handle is the context for the close callback.
                    var vpnSiteHandle = GCHandle.Alloc(site);
                    var propertyHandle = GCHandle.Alloc(this);
                    site.ProxySiteId = SdpProxyWrapper.sdp_proxy_add_gateway(_proxyPtr, site.Name ?? "", site.Ip4 ?? "", site.Ip6 ?? "", site.Tunnel, vpnCtrlCallback, GCHandle.ToIntPtr(vpnSiteHandle), vpnCloseCallback, GCHandle.ToIntPtr(propertyHandle));
                    Log.Info("Site '" + site.Name + "' registered in SdpProxy");

                    lock (_vpnProxySites)
                    {
                        _vpnProxySites[site.Name] = site;
                    }

                    Log.Info("Registering routes for '" + site.Name + "'");
                    foreach (string route in site.Routes)
                    {
                        var spl = route.Split('/');
                        if (((spl[0].IndexOf(':') == -1) && (site.Ip4 != null)) || ((spl[0].IndexOf(':') != -1) && (site.Ip6 != null)))
                        {
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Static route: " + route);
                        }
                    }

                    foreach (string route in site.ExcludedRoutes)
                    {
                        var spl = route.Split('/');
                        if (((spl[0].IndexOf(':') == -1) && (site.Ip4 != null)) || ((spl[0].IndexOf(':') != -1) && (site.Ip6 != null)))
                        {
                            AddSiteExcludedRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Excluded route: " + route);
                        }
                    }

                    foreach (string route in site.DynamicRoutes)
                    {
                        var spl = route.Split('/');
                        if (((spl[0].IndexOf(':') == -1) && (site.Ip4 != null)) || ((spl[0].IndexOf(':') != -1) && (site.Ip6 != null)))
                        {
                            AddSiteRoute(site.ProxySiteId, route);
                            Log.Debug("Site '" + site.Name + "' Dynamic route: " + route);
                        }
                    }

                    break;
                }
                else
                {
                    //These types of reconnection should not be tried infinitely so we abort the site connection
                    switch (errorCode)
                    {
                        case VpnErrorCode.BadClientCertificate:
                        case VpnErrorCode.BadServerCertificate:
                        case VpnErrorCode.BadCACertificate:
                        case VpnErrorCode.ServerNameError:
                        case VpnErrorCode.CrlMissing:
                        case VpnErrorCode.CrlCertRevoked:
                            Log.Warn("Unrecoverable SSL Error while connecting with site. Aborting site connection");
                            return;
                    }
                    Thread.Sleep(2000);
                }
            }
        }

        /// <summary>
        /// Splits "address/prefix" and requires both parts, so a route without a slash fails at
        /// spl[1]. The removal and excluded-route methods below follow the same format.
        /// </summary>
        public void AddSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var spl = route.Split('/');
                Log.Debug($"Adding route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_route(_proxyPtr, spl[0], spl[1], siteId);
            }
        }

        public void AddSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var spl = route.Split('/');
                Log.Debug($"Adding Excluded route {route} through site {siteId}");
                SdpProxyWrapper.sdp_proxy_add_excluded_route(_proxyPtr, spl[0], spl[1], siteId);
            }
        }

        public void RemoveSiteRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var spl = route.Split('/');
                Log.Debug($"Removing route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_route(_proxyPtr, spl[0], spl[1], siteId);
            }
        }

        public void RemoveSiteExcludedRoute(long siteId, string route)
        {
            if (_proxyPtr != IntPtr.Zero)
            {
                var spl = route.Split('/');
                Log.Debug($"Removing Excluded route {route} from site {siteId}");
                SdpProxyWrapper.sdp_proxy_del_excluded_route(_proxyPtr, spl[0], spl[1], siteId);
            }
        }

        /// <summary>
        /// Blocks for the life of the native proxy; _proxyRunning is true only while the run call
        /// is active, which the finalizer checks before stopping it.
        /// </summary>
        private void SdpProxyLoop()
        {
            _proxyRunning = true;
            if (_proxyPtr != IntPtr.Zero && SdpProxyWrapper.sdp_proxy_run(_proxyPtr) != 0)
            {
                Log.Error(_debugName.CreateCallerLog("SdpProxy Aborted!"));
            }
            _proxyRunning = false;
        }
    }
}

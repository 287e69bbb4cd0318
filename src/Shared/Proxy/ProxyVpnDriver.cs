/*
 * Adapts a ProxyVpnDevice to the VPN driver interfaces. Connect starts the device and marks the
 * driver connected but out of sync. SynchronizeSiteConfig then turns each new site config into
 * JSON deployment instructions and passes them to the device with the config's client certificate
 * and CA certificate. Close and Dispose both go through UnDeploy, which clears the state and logs
 * out of the device. Device events are relayed through the driver's own events, and each
 * disconnected site is also reported as an error.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Proxy
{
    public class ProxyVpnDriver : IVpnDriver, IDisposable, IVpnDriverControlChannelCommunication
    {
        private bool _connected;
        private SiteConfig? _siteConfig;
        private readonly ProxyVpnDevice _proxyVpnDevice;

        public event ErrorDelegate? OnError;
        public event SiteStatusChangedDelegate? OnSiteStatusChanged;
        public event ControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
        public event ControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;
        public event ConnectionChangedDelegate? OnConnectionChanged;
        public event NetworkIdleStatusDelegate? OnNetworkIdleStatus;

        /// <summary>
        /// True from Connect until a site config has been deployed; UnDeploy resets it.
        /// </summary>
        public bool OutOfSync { get; private set; }

        public bool Connected
        {
            get { return _connected; }
            // Raises OnConnectionChanged on every assignment, even when the value does not change.
            private set
            {
                _connected = value;
                OnConnectionChanged?.Invoke(_connected);
            }
        }

        public string DriverName => "SDP_PROXY Driver";

        public ProxyVpnDriver(IProxyAutoConfig proxyAutoConfig)
        {
            // The driver creates and owns the device for its whole lifetime, and never removes
            // these subscriptions.
            _proxyVpnDevice = new ProxyVpnDevice(proxyAutoConfig, "localhost", 3128, 3198, 10);
            _proxyVpnDevice.OnSiteStatusChanged += NotifyOnSiteStatusChanged;
            _proxyVpnDevice.OnControlChannelMessageReceived += NotifyOnControlChannelMessageReceived;
            _proxyVpnDevice.OnControlChannelErrorReceived += NotifyOnControlChannelErrorReceived;
        }

        public void Connect()
        {
            _proxyVpnDevice.Connect();
            // Connected is set last, so OnConnectionChanged listeners already see OutOfSync as
            // true.
            OutOfSync = true;
            Connected = true;
        }

        public void Dispose()
        {
            Log.Info("Disposing ProxyVpnDriver");
            Close();
        }

        public void Close()
        {
            UnDeploy();
        }

        public void UnDeploy()
        {
            // Raises OnConnectionChanged(false) even if the driver was never connected.
            Connected = false;
            OutOfSync = false;
            _siteConfig = null;
            _proxyVpnDevice.Logout(true);
        }

        public void SynchronizeSiteConfig(SiteConfig siteConfig)
        {
            // Configs that arrive before Connect or after UnDeploy are dropped. A config equal to
            // the last one, by SiteConfig's == operator, is not redeployed.
            if (!Connected || _siteConfig == siteConfig)
            {
                return;
            }

            // The config is stored before deploying, so if conversion or Deploy throws, the same
            // config is skipped on the next call and OutOfSync stays true.
            _siteConfig = siteConfig;

            Log.Debug($"Site Config received to deploy '{siteConfig}'");

            var vpnDeploymentInstructions = Vpn.SiteConfigToDeploy.ConvertToVpnDeployment(siteConfig);
            var deploymentInstructionJson = vpnDeploymentInstructions.ToJson();

            Log.Debug($"Deploying '{deploymentInstructionJson}'.");
            _proxyVpnDevice.Deploy(deploymentInstructionJson, _siteConfig.ClientCertificateP12, _siteConfig.CaCert);

            OutOfSync = false;
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            // Do nothing
        }

        public void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites)
        {
            // Do nothing
        }

        /// <summary>
        /// Forwards the full status first. Then, for each disconnected site, it raises OnError only
        /// when the site has an error code, and always raises OnControlChannelErrorReceived with
        /// the site key.
        /// </summary>
        private void NotifyOnSiteStatusChanged(Client.Logic.Components.Sites.Types.Sites sites, string ip4, string ip6)
        {
            Log.Debug("Notifying sites status change. " + sites.Statuses?.ToArrayString());
            OnSiteStatusChanged?.Invoke(sites, ip4, ip6);

            // With no statuses, only the forward above happens.
            if (sites.Statuses == null)
            {
                return;
            }

            foreach (var disconnectedSite in sites.Statuses.Where(sitesStatus => sitesStatus.Value.SiteState == SiteState.Disconnected))
            {
                if (disconnectedSite.Value.VpnErrorCode != Vpn.VpnErrorCode.None)
                    OnError?.Invoke(disconnectedSite.Value.VpnErrorCode, disconnectedSite.Key);
                OnControlChannelErrorReceived?.Invoke(disconnectedSite.Key);
            }
        }

        private void NotifyOnControlChannelMessageReceived(string siteId, object message)
        {
            OnControlChannelMessageReceived?.Invoke(siteId, message);
        }

        private void NotifyOnControlChannelErrorReceived(string siteId)
        {
            OnControlChannelErrorReceived?.Invoke(siteId);
        }

        public void SendControlChannelMessage(Client.Logic.Components.VpnDriver.Contracts.VpnDriverControlChannelMessageContract contract)
        {
            _proxyVpnDevice.SendToServer(contract);
        }
    }
}

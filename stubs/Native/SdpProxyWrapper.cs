// Managed stand-in for the product's native "sdp_proxy" library (the local HTTP proxy and PAC server that carries
// site traffic through the Gateway tunnels, reached by P/Invoke in the product). What it really does: keeps the
// settings and the gateway, route and DNS tables; reads every registered tunnel (SslWrapper's), handing each
// control packet (type 250) to the ctrl callback and reporting a closed or failed tunnel once through the close
// callback. Left out: the HTTP proxy data plane and the PAC server (nothing listens on the proxy or PAC ports, so
// the PAC callback is never called; IP packets read from a tunnel are dropped; routes, DNS settings, the PAC
// script, the default proxy and the no-proxy patterns are only recorded).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Shared.Debug;
using Shared.Ssl;

namespace Shared.Proxy;

public static class SdpProxyWrapper
{
    public delegate void VpnCtrlCallback(long id, nint buf, int len, nint param);
    public delegate void VpnCloseCallback(long id, nint param);
    public delegate void ProxyLogCallback(string message, int level);
    public delegate void ProxyErrorCallback(string message, nint param);
    public delegate void ProxyPacCallback(string pacUrl);

    private const byte VpnTypeCtrl = 250;
    private const int MaxPacket = 40 + 65535; // the largest IPv6 packet; a control packet is at most 4 + 65535

    private sealed class Gateway(uint tunnel)
    {
        public const int Active = 0, Closed = 1, Removed = 2;
        public readonly uint Tunnel = tunnel;
        public readonly List<string> Routes = [], ExcludedRoutes = [];
        public int State = Active;
    }

    private sealed class Instance
    {
        public readonly object Lock = new();
        public readonly CancellationTokenSource Stopped = new();
        public string ListenHost = "localhost", PacListenHost = "localhost", PacScript = "", DefaultProxy = "";
        public ushort ListenPort, PacPort;
        public sbyte ListenPorts = 1, PacPorts = 1;
        public ProxyLogCallback? LogCallback;
        public int MinLevel = (int)LogLevel.Info;
        public ProxyErrorCallback? ErrorCallback;
        public nint ErrorParam;
        public ProxyPacCallback? PacCallback;
        public readonly List<string> NoProxy = [], DnsServers = [], DnsSearchDomains = [];
        public string DnsRewriterMain = "", DnsRewriterSpecific = "";
        public readonly Dictionary<long, Gateway> Gateways = [];
        public long LastGatewayId;
    }

    private static readonly ConcurrentDictionary<nint, Instance> _instances = new();
    private static long _lastInstance;

    public static nint sdp_proxy_new()
    {
        var p = (nint)Interlocked.Increment(ref _lastInstance);
        _instances[p] = new Instance();
        return p;
    }

    public static void sdp_proxy_set_listen_host(nint p, string host) => With(p, x => x.ListenHost = host);
    public static void sdp_proxy_set_pac_listen_host(nint p, string host) => With(p, x => x.PacListenHost = host);
    public static void sdp_proxy_set_listen_port_range(nint p, ushort port, sbyte count) =>
        With(p, x => (x.ListenPort, x.ListenPorts) = (port, count));
    public static void sdp_proxy_set_pac_listen_port_range(nint p, ushort port, sbyte count) =>
        With(p, x => (x.PacPort, x.PacPorts) = (port, count));
    public static void sdp_proxy_set_logcallback(nint p, ProxyLogCallback callback, int level) =>
        With(p, x => (x.LogCallback, x.MinLevel) = (callback, level));
    public static void sdp_proxy_set_errorcallback(nint p, ProxyErrorCallback callback, nint param) =>
        With(p, x => (x.ErrorCallback, x.ErrorParam) = (callback, param));
    public static void sdp_proxy_set_paccallback(nint p, ProxyPacCallback callback) => With(p, x => x.PacCallback = callback);
    public static void sdp_proxy_set_current_pac_script(nint p, string script) => With(p, x => x.PacScript = script);
    public static void sdp_proxy_update_current_pac_script(nint p, string script) => With(p, x => x.PacScript = script);
    public static void sdp_proxy_set_default_proxy(nint p, string proxy) => With(p, x => x.DefaultProxy = proxy);
    public static void sdp_proxy_add_noproxy_regexp(nint p, string pattern) => With(p, x => x.NoProxy.Add(pattern));
    public static void sdp_proxy_add_dns_server(nint p, string ip) => With(p, x => AddOnce(x.DnsServers, ip));
    public static void sdp_proxy_add_dns_search_domain(nint p, string domain) =>
        With(p, x => AddOnce(x.DnsSearchDomains, domain));
    public static void sdp_proxy_setup_dns_rewriter(nint p, string mainCsv, string specificCsv) =>
        With(p, x => (x.DnsRewriterMain, x.DnsRewriterSpecific) = (mainCsv, specificCsv));

    public static void sdp_proxy_add_route(nint p, string ip, string prefixLen, long id) =>
        Route(p, id, ip, prefixLen, g => AddOnce(g.Routes, $"{ip}/{prefixLen}"));
    public static void sdp_proxy_del_route(nint p, string ip, string prefixLen, long id) =>
        Route(p, id, ip, prefixLen, g => g.Routes.Remove($"{ip}/{prefixLen}"));
    public static void sdp_proxy_add_excluded_route(nint p, string ip, string prefixLen, long id) =>
        Route(p, id, ip, prefixLen, g => AddOnce(g.ExcludedRoutes, $"{ip}/{prefixLen}"));
    public static void sdp_proxy_del_excluded_route(nint p, string ip, string prefixLen, long id) =>
        Route(p, id, ip, prefixLen, g => g.ExcludedRoutes.Remove($"{ip}/{prefixLen}"));

    /// Blocks until sdp_proxy_stop and returns 0 (-1 for an unknown instance); there is nothing to serve.
    public static int sdp_proxy_run(nint p)
    {
        if (!_instances.TryGetValue(p, out var x))
            return -1;
        string settings;
        lock (x.Lock)
            settings = $"proxy {x.ListenHost}:{x.ListenPort} (+{x.ListenPorts}), PAC {x.PacListenHost}:{x.PacPort} " +
                $"(+{x.PacPorts}), default proxy '{x.DefaultProxy}', {x.NoProxy.Count} no-proxy patterns";
        Report(x, LogLevel.Info, $"sdp_proxy stand-in running without a proxy or PAC server: {settings}");
        x.Stopped.Token.WaitHandle.WaitOne();
        return 0;
    }

    public static void sdp_proxy_stop(nint p) => With(p, x => x.Stopped.Cancel());

    public static void sdp_proxy_free(nint p)
    {
        sdp_proxy_stop(p);
        sdp_proxy_reset(p);
        _instances.TryRemove(p, out _);
    }

    /// Drops all gateways (their readers stop without a callback), routes and DNS settings.
    public static void sdp_proxy_reset(nint p) => With(p, x =>
    {
        foreach (var gateway in x.Gateways.Values)
            Volatile.Write(ref gateway.State, Gateway.Removed);
        x.Gateways.Clear();
        x.DnsServers.Clear();
        x.DnsSearchDomains.Clear();
        (x.DnsRewriterMain, x.DnsRewriterSpecific) = ("", "");
    });

    /// Registers an open tunnel and starts reading it; returns the gateway's id (1, 2, 3, …; -1 for an unknown instance).
    public static long sdp_proxy_add_gateway(nint p, string name, string ip4, string ip6, uint tunnel,
        VpnCtrlCallback ctrl, nint ctrlParam, VpnCloseCallback close, nint closeParam)
    {
        if (!_instances.TryGetValue(p, out var x))
            return -1;
        var gateway = new Gateway(tunnel);
        long id;
        lock (x.Lock)
        {
            id = ++x.LastGatewayId;
            x.Gateways[id] = gateway;
        }
        Report(x, LogLevel.Info, $"gateway {id} '{name}' on tunnel {tunnel} (ip4 '{ip4}', ip6 '{ip6}')");
        new Thread(() => ReadTunnel(x, id, gateway, ctrl, ctrlParam, close, closeParam))
        {
            IsBackground = true,
            Name = $"sdp_proxy gateway {id}",
        }.Start();
        return id;
    }

    /// Unregisters the gateway: its reader stops without a callback; the tunnel itself stays open.
    public static void sdp_proxy_del_gateway(nint p, long id) => With(p, x =>
    {
        if (x.Gateways.Remove(id, out var gateway))
            Volatile.Write(ref gateway.State, Gateway.Removed);
    });

    private static void ReadTunnel(Instance x, long id, Gateway gateway, VpnCtrlCallback ctrl, nint ctrlParam,
        VpnCloseCallback close, nint closeParam)
    {
        var stream = SslWrapper.GetTunnelStream(gateway.Tunnel);
        var packet = new byte[MaxPacket];
        var reason = "no such tunnel";
        while (stream != null)
        {
            var len = ReadPacket(stream, packet, out reason);
            if (len == 0 || Volatile.Read(ref gateway.State) != Gateway.Active)
                break;
            if (packet[0] != VpnTypeCtrl)
                continue; // an IP packet: there is no data plane to hand it to
            var buf = Marshal.AllocHGlobal(len);
            try
            {
                Marshal.Copy(packet, 0, buf, len);
                ctrl(id, buf, len, ctrlParam);
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }
        if (Interlocked.CompareExchange(ref gateway.State, Gateway.Closed, Gateway.Active) != Gateway.Active)
            return;
        Report(x, LogLevel.Info, $"gateway {id}: tunnel {gateway.Tunnel} closed ({reason})");
        close(id, closeParam);
    }

    // Reads one packet; its length, or 0 with the reason once the tunnel is closed or unreadable.
    private static int ReadPacket(Stream stream, byte[] packet, out string reason)
    {
        try
        {
            stream.ReadExactly(packet, 0, 4);
            int header = 4, len;
            if (packet[0] == VpnTypeCtrl)
                len = 4 + (packet[2] << 8 | packet[3]);
            else if (packet[0] >> 4 == 4)
                len = packet[2] << 8 | packet[3]; // IPv4 total length
            else if (packet[0] >> 4 == 6)
            {
                stream.ReadExactly(packet, 4, 2);
                header = 6;
                len = 40 + (packet[4] << 8 | packet[5]); // IPv6 payload length + header
            }
            else
                len = 0;
            if (len < header)
            {
                reason = $"bad packet header {Convert.ToHexString(packet, 0, header)}";
                return 0;
            }
            stream.ReadExactly(packet, header, len - header);
            reason = "";
            return len;
        }
        catch (Exception e)
        {
            reason = e is EndOfStreamException ? "end of stream" : e.Message;
            return 0;
        }
    }

    private static void Route(nint p, long id, string ip, string prefixLen, Action<Gateway> change)
    {
        if (!_instances.TryGetValue(p, out var x))
            return;
        var known = false;
        if (IPAddress.TryParse(ip, out var address) && byte.TryParse(prefixLen, out var prefix) &&
            prefix <= (address.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32))
            lock (x.Lock)
                if (known = x.Gateways.TryGetValue(id, out var gateway))
                    change(gateway);
        if (!known)
            Report(x, LogLevel.Warn, $"route {ip}/{prefixLen} not taken: bad route or unknown gateway {id}");
    }

    private static void AddOnce(List<string> list, string item)
    {
        if (!list.Contains(item))
            list.Add(item);
    }

    private static void With(nint p, Action<Instance> action)
    {
        if (!_instances.TryGetValue(p, out var x))
            return;
        lock (x.Lock)
            action(x);
    }

    private static void Report(Instance x, LogLevel level, string message)
    {
        var callback = x.LogCallback;
        if (callback != null && (int)level >= x.MinLevel)
            callback(message, (int)level);
    }
}

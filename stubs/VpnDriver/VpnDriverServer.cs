// Stand-in for the product's external VPN driver service (a device driver with its own service process). It speaks
// the driver's JSON-RPC on a Unix domain socket and hands the tunnel work to the engine's own ProxyVpnDevice; it is
// not a real product component. Left out: the TUN device, routing tables and DNS of a real driver.
using System.Net.Sockets;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Proxy;
using Shared.Utility.Json;
using Shared.Vpn;
using StreamJsonRpc;

namespace VpnDriver;

/// Accepts the engine's connections; each has its own device.
public sealed class VpnDriverServer : IDisposable
{
    private readonly Socket _listener = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
    private readonly List<Session> _sessions = new();
    private readonly string _socketPath;

    public VpnDriverServer(string socketPath)
    {
        _socketPath = socketPath;
        File.Delete(socketPath);
        _listener.Bind(new UnixDomainSocketEndPoint(socketPath));
        _listener.Listen(4);
        _ = Task.Run(AcceptAsync);
    }

    /// What the engines asked for, in order, for tests to read.
    public List<string> Calls { get; } = new();

    public void Dispose()
    {
        _listener.Dispose();
        lock (_sessions) _sessions.ForEach(session => session.Dispose());
        File.Delete(_socketPath);
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            Socket socket;
            try
            {
                socket = await _listener.AcceptAsync();
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                return;
            }

            lock (_sessions) _sessions.Add(new Session(this, new NetworkStream(socket, ownsSocket: true)));
        }
    }

    private void Record(string call)
    {
        lock (Calls) Calls.Add(call);
    }

    /// One engine's connection: its calls go to a ProxyVpnDevice, whose news go back as notifications.
    private sealed class Session : IDisposable
    {
        private readonly VpnDriverServer _server;
        private readonly ProxyVpnDevice _device = new(new NullProxyAutoConfig());
        private readonly JsonRpc _rpc;

        public Session(VpnDriverServer server, Stream stream)
        {
            _server = server;
            var formatter = new SystemTextJsonFormatter();
            formatter.JsonSerializerOptions.IncludeFields = true;
            _rpc = new JsonRpc(new NewLineDelimitedMessageHandler(stream, stream, formatter), this);
            _device.OnSiteStatusChanged += (sites, ip4, ip6) => Notify("status", new Dictionary<string, SiteStatus>(sites.Statuses), ip4, ip6);
            _device.OnControlChannelMessageReceived += (siteId, message) => Notify("send-to", "staticid", siteId, message);
            _device.OnControlChannelErrorReceived += siteId => Notify("send-to-error", "staticid", siteId);
            _rpc.Disconnected += (_, _) => _device.Logout(true);
            _rpc.StartListening();
        }

        [JsonRpcMethod("hello")]
        public void Hello()
        {
            _server.Record("hello");
            _device.Connect();
        }

        [JsonRpcMethod("deploy", UseSingleObjectParameterDeserialization = true)]
        public void Deploy(SiteConfig siteConfig)
        {
            _server.Record("deploy");
            _device.Deploy(SiteConfigToDeploy.ConvertToVpnDeployment(siteConfig).ToJson(), siteConfig.ClientCertificateP12, siteConfig.CaCert);
        }

        [JsonRpcMethod("undeploy")]
        public void UnDeploy()
        {
            _server.Record("undeploy");
            _device.Logout(true);
        }

        [JsonRpcMethod("disconnect", UseSingleObjectParameterDeserialization = true)]
        public void Disconnect(DisconnectedGateway gateway)
        {
            _server.Record("disconnect");
            Log.Info($"The engine reports gateway '{gateway.GatewayId}' of '{gateway.SiteId}' down; the device reconnects its sites itself.");
        }

        [JsonRpcMethod("setloglevel")]
        public int SetLogLevel(string level)
        {
            _server.Record("setloglevel");
            if (!Enum.TryParse<LogLevel>(level, out var logLevel)) return 1;
            Log.Level = logLevel;
            return 0;
        }

        [JsonRpcMethod("log-extra-info")]
        public void LogExtraInfo() => Log.Info($"VPN driver stand-in: device at {_device.Ip4} {_device.Ip6}.");

        [JsonRpcMethod("send-to", UseSingleObjectParameterDeserialization = true)]
        public void SendTo(VpnDriverControlChannelMessageContract contract)
        {
            _server.Record("send-to");
            _device.SendToServer(contract);
        }

        public void Dispose() => _rpc.Dispose();

        private void Notify(string method, params object?[] arguments) => _ = _rpc.NotifyAsync(method, arguments);
    }
}

/*
 * Tests site connections at several levels. A SiteSession ticked by hand against the shared
 * controller covers reconnects, certificate renewal and waiting for the claims token, and an
 * Engine covers a site with no gateway. Single parts are also driven alone: the driver control
 * channel, the control-channel client, the proxy VPN device and gateway conversion, using
 * in-memory streams or a recording driver.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Collective;
using Shared.Base.Stream;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc.Factory;
using Shared.Proxy;
using Shared.Tests.Sessions;
using Shared.Utility.Json;
using Shared.Utility.Url;
using Shared.Vpn;
using StreamJsonRpc;
using Xunit;

namespace Shared.Tests.Sites;

public class SiteConnectionTests(CollectiveFixture collective) : IClassFixture<CollectiveFixture>
{
    private CollectiveServer Server => collective.Server;

    /// <summary>
    /// Polls the condition and ticks the session between tries, since a SiteSession only moves
    /// forward when ticked.
    /// </summary>
    private static void Until(SiteSession session, Func<bool> condition) => ControllerClient.Eventually(condition, session.Tick);

    [Fact]
    public void ClosedTunnelsReconnectAndARefusedCertificateIsRenewed()
    {
        using var session = new SiteSession(collective, "bob", "bob-password");
        Until(session, () => session.AllSitesAre(SiteState.Connected));

        // The test takes a later session with a larger Id as proof of a new connection after the
        // disconnect.
        var firstConnection = Server.Sessions.Last(s => s.SiteId == "site-a" && s.Username == "bob" && s.Open).Id;
        Server.DisconnectSite("site-a");
        Until(session, () => Server.Sessions.Any(s => s.SiteId == "site-a" && s.Username == "bob" && s.Open && s.LoggedIn && s.Id > firstConnection));

        // With client certificates refused, the reconnect fails and the client must flag its VPN
        // certificate for a forced update; the flag is reset in finally because the server is
        // shared.
        Server.RefuseClientCertificates = true;
        try
        {
            Server.DisconnectSite("site-a");
            Until(session, () => session.Client.CertificateProvider.CertificationForceUpdate == CertificationForceUpdate.VpnCert);
        }
        finally
        {
            Server.RefuseClientCertificates = false;
        }
    }

    [Fact]
    public void AGatewayLoginWaitsForTheClaimsToken()
    {
        using var session = new SiteSession(collective, "bob", "bob-password");
        var claimsToken = session.Client.TokenProvider.ClaimsToken;
        // With no claims token, the statuses still report both sites connected, yet SitesLogic
        // must not connect any of them.
        session.Client.TokenProvider.ClaimsToken = null;
        Until(session, () => session.SiteStatusProvider.Statuses.Count == 2 && session.SiteStatusProvider.Statuses.Values.All(s => s.SiteState == SiteState.Connected));
        // One more tick lets SitesLogic take in those statuses before the check.
        session.Tick();
        Assert.DoesNotContain(session.SitesLogic.GetSites()!, site => site.State == SiteState.Connected);

        // Restoring the token lets the gateway logins go on.
        session.Client.TokenProvider.ClaimsToken = claimsToken;
        Until(session, () => session.AllSitesAre(SiteState.Connected));
    }

    [Fact]
    public void AGatewayReadFromJsonKeepsItsValues()
    {
        var gateway = new Gateway("gw-a", "127.0.0.1:443", "tls", 100);
        // A gateway survives a JSON round trip with every value equal.
        Assert.Equal(gateway, gateway.ToJson().ToObject<Gateway>());
    }

    [Fact]
    public async Task ASiteWithoutAGatewayStaysDisconnectedWhileTheOthersConnect()
    {
        // Site C has routes but no gateway, so it must be listed as unreachable while the other
        // two connect; sign-in is therefore awaited only until Updating.
        Server.Config.Sites.Add(new Collective.SiteConfig { Id = "site-c", Name = "Site C", Routes = ["10.3.0.0/16"] });
        try
        {
            using var engine = new Engine();
            await engine.LogicFactory.SetupLogic.AddProfileAsync(collective.ProfileUrl("office"), false);
            engine.SignIn("alice", "alice-password", ConnectionStatus.Updating);
            ControllerClient.Eventually(() => engine.Status.SessionDetailsHandler.SessionDetails is var details &&
                details.Sites.Count(site => site.State == SiteState.Connected) == 2 && details.UnreachableSites.SequenceEqual(["Site C"]));
        }
        finally
        {
            Server.Config.Sites.RemoveAll(site => site.Id == "site-c");
        }
    }

    [Fact]
    public async Task ControlMessagesQueuedIntoOneWriteEachReachTheDriver()
    {
        var driver = new RecordingDriver();
        var stream = new VpnDriverControlChannel(driver, "Site A").AsStream("control channel");
        // Two newline-ended messages go out in one write; the channel must send them as two
        // contracts, ids 2 then 3 in order.
        await stream.WriteAsync(Encoding.UTF8.GetBytes("{\"id\":2,\"method\":\"login\"}\n{\"id\":3,\"method\":\"unreachable-sites\"}\n"));
        Assert.Equal([2, 3], driver.Sent.Select(contract => ((JsonDocument)contract.Message).RootElement.GetProperty("id").GetInt32()));
    }

    [Fact]
    public void AGatewayAnswerTheClientCannotReadFailsTheRequest()
    {
        // An in-memory duplex pair, with gatewaySide answering as the gateway.
        var (clientSide, gatewaySide) = Nerdbank.Streams.FullDuplexStream.CreatePair();
        var rpc = new JsonRpc(new NewLineDelimitedMessageHandlerWrapper(clientSide, clientSide, new SystemTextJsonFormatter()));
        rpc.StartListening();
        using var client = new ControlChannelClient(rpc, 1, "Site A");
        var request = client.SendUnreachableSites(["Site C"]);

        // Reads the request line to get the id that the reply must carry.
        var id = JsonDocument.Parse(new StreamReader(gatewaySide).ReadLine()!).RootElement.GetProperty("id").GetInt32();
        // Replies with a string result the client cannot read as its expected answer, so GetResult
        // throws an IOException.
        gatewaySide.Write(Encoding.UTF8.GetBytes($"{{\"jsonrpc\":\"2.0\",\"id\":{id},\"result\":\"yes\"}}\n"));

        ControllerClient.Eventually(request.ResultCollected);
        Assert.Throws<IOException>(() => request.GetResult());
    }

    [Fact]
    public void AReadWaitsForTheNextControlMessage()
    {
        var driver = new RecordingDriver();
        // The read starts before any message exists, and the sleep gives it time to block before
        // Receive delivers one.
        var read = Task.Run(new VpnDriverControlChannel(driver, "Site A").ReadMessage);
        Thread.Sleep(200);
        driver.Receive("Site A", JsonNode.Parse("{\"id\":1}")!);
        Assert.Equal("{\"id\":1}", read.Result);
    }

    [Fact]
    public void ADeploymentWithoutSitesReturnsAndAMessageToNoSiteIsAnError()
    {
        var device = new ProxyVpnDevice();
        // A deployment with no sites must return within five seconds.
        Assert.True(Task.Run(() => device.Deploy(new VpnDeployment().ToJson(), "", "")).Wait(TimeSpan.FromSeconds(5)));

        string? failed = null;
        device.OnControlChannelErrorReceived += siteId => failed = siteId;
        // No site is deployed, so a message for Site A raises the error event with that site id
        // before SendToServer returns.
        device.SendToServer(new VpnDriverControlChannelMessageContract { SiteId = "Site A", Message = JsonDocument.Parse("{\"id\":1}") });
        Assert.Equal("Site A", failed);
    }

    [Fact]
    public void AControlMessageInFragmentsReachesTheDevice()
    {
        var device = new ProxyVpnDevice();
        object? received = null;
        device.OnControlChannelMessageReceived += (_, message) => received = message;
        var site = new VpnProxySite(new VpnSite { Name = "Site A" }, device);
        var json = Encoding.UTF8.GetBytes("{\"jsonrpc\":\"2.0\",\"method\":\"send-logs\"}");
        // The 38-byte JSON goes in two packets: 20 bytes, then 18.
        foreach (var (start, length) in new[] { (0, 20), (20, json.Length - 20) })
        {
            // Apart from the fixed bytes, the fourth byte is 6 plus the fragment length and the
            // tenth is the count of bytes after this fragment, giving 26 and 18 for the first
            // packet and 24 and 0 for the last.
            byte[] packet = [250, 8, 0, (byte)(6 + length), 7, 0, 0, 0, 0, (byte)(json.Length - start - length), .. json.AsSpan(start, length)];
            site.HandleControlPacket(packet, packet.Length, true);
        }
        Assert.Equal("send-logs", (string?)((JsonNode?)received)?["method"]);
    }

    [Fact]
    public void AGatewayAtABareIpv6AddressKeepsItsHostAndTheDefaultPort()
    {
        // The gateway address is a bare IPv6 address with no port, so conversion must not split it
        // at a colon and must use 443.
        var site = new Site("Site A", "A", null, "fd00::10", [new Gateway("gw-a", "fd00::1", "tls", 1)], false, [], [], null);
        var gateway = SiteConfigToDeploy.ConvertToVpnDeployment(new Client.Logic.Components.Sites.Types.SiteConfig { Sites = [site] }).Sites[0].Gateways[0];
        Assert.Equal(("fd00::1", 443), (gateway.Hostname, gateway.Port));
    }

    [Fact]
    public void AGatewayHostThatDoesNotResolveThrowsSocketException() =>
        Assert.Throws<SocketException>(() => DNSLookup.Resolve("gateway.invalid", 10, out _));

    /// <summary>
    /// Records every sent contract and lets a test raise incoming messages; subscribers to the
    /// error and connection events are ignored.
    /// </summary>
    private sealed class RecordingDriver : IVpnDriverControlChannelCommunication
    {
        public List<VpnDriverControlChannelMessageContract> Sent { get; } = [];
        public event ControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
        public event ControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived { add { } remove { } }
        public event ConnectionChangedDelegate? OnConnectionChanged { add { } remove { } }
        public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract) => Sent.Add(contract);
        public void Receive(string siteId, object message) => OnControlChannelMessageReceived?.Invoke(siteId, message);
    }
}

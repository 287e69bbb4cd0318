/*
 * Runs an Engine that talks to a VpnDriverServer over a Unix socket named in its settings, and
 * signs alice in. It checks that both sites connect, that the driver got hello before deploy plus
 * a send-to, and that logging out ends with an undeploy.
 */
using Shared.Client.Logic.Components.Ui;
using VpnDriver;
using Xunit;

namespace Shared.Tests.Sessions;

public class VpnDriverServiceTests(CollectiveFixture collective) : IClassFixture<CollectiveFixture>
{
    [Fact]
    public async Task TheDriverServiceConnectsTheSitesAndUndeploysOnLogout()
    {
        var socket = Path.Combine(Directory.CreateTempSubdirectory("vpn-driver-").FullName, "driver.sock");
        using var driver = new VpnDriverServer(socket);
        using var engine = new Engine(vpnDriverSocket: socket);
        await engine.LogicFactory.SetupLogic.AddProfileAsync(collective.ProfileUrl("office"), false);

        engine.SignIn("alice", "alice-password");
        // Two open, logged-in sessions, one per site, with every site reported connected.
        ControllerClient.Eventually(() => collective.Server.Sessions.Count(s => s.Username == "alice" && s.Open && s.LoggedIn) == 2 &&
                                          engine.Status.SessionDetailsHandler.SessionDetails.Sites.All(site => site.State == Shared.Client.Logic.Components.Sites.Types.SiteState.Connected));
        // Calls is read under its lock, since the driver server writes to it as well.
        lock (driver.Calls) Assert.True(driver.Calls.IndexOf("hello") < driver.Calls.IndexOf("deploy") && driver.Calls.Contains("send-to"));

        engine.Status.Logout(false);
        engine.Until(ConnectionStatus.Idle);
        ControllerClient.Eventually(() => driver.Calls.Contains("undeploy"));
    }
}

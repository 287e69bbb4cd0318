using System.IO.Compression;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Xunit;

namespace Shared.Tests.Sessions;

public class SessionTests(CollectiveFixture collective) : IClassFixture<CollectiveFixture>
{
    [Fact]
    public async Task AProfileAddedByUrlSignsInAndConnectsItsSites()
    {
        using var engine = new Engine(collective);
        Assert.Null(await engine.LogicFactory.SetupLogic.AddProfileAsync(engine.ProfileUrl("office"), autoLogin: false));

        engine.SignIn("alice", "alice-password");

        ControllerClient.Eventually(() => engine.Status.SessionDetailsHandler.SessionDetails.Sites.All(site => site.State == Shared.Client.Logic.Components.Sites.Types.SiteState.Connected));
        Assert.Equal(2, engine.Status.SessionDetailsHandler.SessionDetails.Sites.Count);
        Assert.NotNull(await engine.LogicFactory.SetupLogic.AddProfileAsync("https://no-fingerprint.example.test/", false));
    }

    [Fact]
    public void SuspendResumeLogoutAndQuit()
    {
        var engine = new Engine(collective);
        engine.LogicFactory.SetupLogic.AddProfileAsync(engine.ProfileUrl("office"), false);
        engine.SignIn("bob", "bob-password");

        engine.Status.Suspend();
        engine.Until(ConnectionStatus.Suspended);
        engine.Status.Resume();
        engine.Until(ConnectionStatus.Connected);

        engine.Status.Logout(clearCredentials: false);
        var form = engine.Pending<AuthenticationLoginAction>();
        Assert.Equal("bob", form.Username);
        engine.Status.Logout(clearCredentials: true);
        engine.Until(ConnectionStatus.Idle);

        // Quit: the shutdown ends the logic thread, which Dispose waits for.
        engine.Dispose();
    }

    [Fact]
    public async Task SwitchingAndRemovingProfiles()
    {
        using var engine = new Engine(collective);
        var setup = engine.LogicFactory.SetupLogic;
        await setup.AddProfileAsync(engine.ProfileUrl("first"), false);
        engine.SignIn("alice", "alice-password");
        await setup.AddProfileAsync(engine.ProfileUrl("second", "local-otp"), false);
        engine.Pending<AuthenticationLoginAction>();

        var first = engine.Status.AppSettings.Setup.Profiles.Single(p => p.Name == "first");
        engine.Status.SwitchProfile(first.Id);
        engine.Until(ConnectionStatus.Connected);

        await setup.RemoveProfileAsync(first);
        ControllerClient.Eventually(() => engine.Status.AppSettings.Setup.SelectedProfile?.Name == "second" && engine.Status.ConnectionStatus == ConnectionStatus.Idle);
        Assert.Single(engine.Status.AppSettings.Setup.Profiles);
    }

    [Fact]
    public async Task TheControllersProfileConfigurationIsOfferedAndApplied()
    {
        using var engine = new Engine(collective);
        await engine.LogicFactory.SetupLogic.AddProfileAsync(engine.ProfileUrl("office"), false);
        collective.Server.Config.ProfileSettings = JsonNode.Parse($$"""
            { "controlledByAdmin": true, "force": false, "profiles": [ { "name": "admin", "url": "{{engine.ProfileUrl("admin")}}" } ] }
            """)!.AsObject();
        try
        {
            engine.SignIn("alice", "alice-password");
            var offer = engine.Pending<ProfileConfigurationUpdateAction>();
            offer.Respond();
            ControllerClient.Eventually(() => engine.Status.AppSettings.Setup.Profiles.Select(p => p.Name).SequenceEqual(["admin"]));
        }
        finally
        {
            collective.Server.Config.ProfileSettings = null;
        }
    }

    [Fact]
    public async Task IdleUsersAreSignedOutAndRevokedTokensAreRenewed()
    {
        using var engine = new Engine(collective);
        await engine.LogicFactory.SetupLogic.AddProfileAsync(engine.ProfileUrl("office"), false);
        engine.SignIn("bob", "bob-password");

        var gateway = collective.Server.Sessions.Last(s => s.SiteId == "site-a" && s.Username == "bob" && s.LoggedIn);
        var revoked = gateway.LastLogin!.EntitlementTokenId!;
        await collective.Server.SendTokenRevocationAsync("site-a", revoked, "policy", 0);
        ControllerClient.Eventually(() => collective.Server.Sessions.Any(s => s.Id == gateway.Id &&
            s.LastUpdateTokens is { ErrorCode: null, EntitlementTokenId: { } renewed } && renewed != revoked));

        collective.Server.Config.InactivityTimeoutMinutes = 1;
        collective.Server.Config.MessageOfTheDay = "Welcome";
        try
        {
            engine.Status.Logout(false);
            engine.SignIn("bob", "bob-password");
            var shown = new List<string?>();
            engine.Status.OnPendingConsumerActionsUpdated += () =>
                shown.AddRange(engine.Status.GetPendingConsumerActions().OfType<AuthenticationLoginAction>().Select(a => a.LogoutErrorMessage?.Message));
            engine.UserSecondsIdle = 120;
            ControllerClient.Eventually(() => shown.ToList().Contains(Shared.Client.Resources.I18NHelper.Localize("Warning.SignOutAfterIdle")));
            Assert.Equal(ConnectionStatus.Idle, engine.Status.ConnectionStatus);

            // The credentials are forgotten once; the next user sees only the message of their own sign-in.
            engine.UserSecondsIdle = 0;
            engine.SignIn("alice", "alice-password");
            Assert.Single(engine.Status.GetPendingConsumerActions().OfType<MotdAction>());
        }
        finally
        {
            collective.Server.Config.InactivityTimeoutMinutes = 0;
            collective.Server.Config.MessageOfTheDay = null;
        }
    }

    [Fact]
    public async Task SavedLogsHoldTheEntitlementsAndAGatewayCanHaveThemUploaded()
    {
        using var engine = new Engine(collective);
        await engine.LogicFactory.SetupLogic.AddProfileAsync(engine.ProfileUrl("office"), false);
        engine.SignIn("alice", "alice-password");

        using (var zip = ZipFile.OpenRead(engine.Status.SaveLogs()))
        {
            Assert.Contains(zip.Entries, entry => entry.Name == "entitlements.json");
        }

        await collective.Server.SendLogsRequestAsync("site-b", "request-7", "alice-laptop");
        ControllerClient.Eventually(() => File.Exists(Path.Combine(collective.Server.LogsFolder, "request-7.zip")));
    }
}

/*
 * Runs full sign-ins on an Engine against the shared controller. A profile configuration sent by
 * the controller is offered and replaces the local profiles, and a failing apply leaves an error
 * on the offer. Other tests cover the web status before sign-in, an unopenable shortcut after it,
 * idle sign-out, token renewal after revocation, and the message of the day. Tests that change the
 * controller's config reset it in finally, because the fixture is shared across the class.
 */
using System.Text.Json.Nodes;
using Shared.Client.App.Platform;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Types;
using Xunit;

namespace Shared.Tests.Sessions;

public class SessionTests(CollectiveFixture collective) : IClassFixture<CollectiveFixture>
{
    [Fact]
    public async Task TheControllersProfileConfigurationIsOfferedAndApplied()
    {
        using var engine = new Engine();
        await engine.LogicFactory.SetupLogic.AddProfileAsync(collective.ProfileUrl("office"), false);
        // Set after the profile is added and before sign-in, so the offer comes with this sign-in.
        collective.Server.Config.ProfileSettings = JsonNode.Parse($$"""
            { "controlledByAdmin": true, "force": false, "profiles": [ { "name": "admin", "url": "{{collective.ProfileUrl("admin")}}" } ] }
            """)!.AsObject();
        try
        {
            engine.SignIn("alice", "alice-password");
            var offer = engine.Pending<ProfileConfigurationUpdateAction>();
            offer.Respond();
            // Once the offer is applied, the admin profile is the only one left and the office
            // profile is gone.
            ControllerClient.Eventually(() => engine.Status.AppSettings.Setup.Profiles.Select(p => p.Name).SequenceEqual(["admin"]));
        }
        finally
        {
            collective.Server.Config.ProfileSettings = null;
        }
    }

    [Fact]
    public void AProfileConfigurationThatFailsToApplyShowsItsError()
    {
        var actionCenter = new ActionCenter(new ShortcutHandler());
        using var lifeCycle = new UserActionLifeCycleLogic(actionCenter, null!, null!, null!);
        // The apply callback throws, so responding must end with an error message set and
        // processing cleared.
        lifeCycle.Consume(new ProfileConfigurationUpdateConsumable(() => throw new IOException("The disk is full")));
        var offer = Assert.IsType<ProfileConfigurationUpdateAction>(actionCenter.GetPendingConsumerActions().Single());
        offer.Respond();
        ControllerClient.Eventually(() => offer.ErrorMessage != null && !offer.Processing);
    }

    [Fact]
    public async Task BeforeSignInTheWebStatusReachesNewSubscribersAndAShortcutThatCannotOpenIsShownAfterIt()
    {
        using var engine = new Engine();
        await engine.LogicFactory.SetupLogic.AddProfileAsync(collective.ProfileUrl("office"), false);
        engine.Pending<AuthenticationLoginAction>();
        var webStatusUpdates = 0;
        // Subscribed only after the login action is pending, so the count shows that
        // PortalIntroductionShown reaches a subscriber who joined late.
        engine.Status.OnWebStatusUpdated += () => webStatusUpdates++;
        engine.Status.PortalIntroductionShown();
        Assert.True(webStatusUpdates > 0);

        // Nothing opens this link here (no xdg-open), so it is shown as unsupported once signed in.
        ((ActionCenter)engine.Status.ActionCenter!).Launch("unsupported:wiki", "Wiki");
        engine.SignIn("alice", "alice-password");
        Assert.True(engine.Pending<MessageAction>().NotSupported);
    }

    [Fact]
    public async Task IdleUsersAreSignedOutAndRevokedTokensAreRenewed()
    {
        using var engine = new Engine();
        await engine.LogicFactory.SetupLogic.AddProfileAsync(collective.ProfileUrl("office"), false);
        engine.SignIn("bob", "bob-password");

        // The newest logged-in gateway session of bob at site-a; its entitlement token id is the
        // one revoked.
        var gateway = collective.Server.Sessions.Last(s => s.SiteId == "site-a" && s.Username == "bob" && s.LoggedIn);
        var revoked = gateway.LastLogin!.EntitlementTokenId!;
        await collective.Server.SendTokenRevocationAsync("site-a", revoked, "policy", 0);
        // Renewal shows up as a token update on the same session, with no error and a token id
        // other than the revoked one.
        ControllerClient.Eventually(() => collective.Server.Sessions.Any(s => s.Id == gateway.Id &&
            s.LastUpdateTokens is { ErrorCode: null, EntitlementTokenId: { } renewed } && renewed != revoked));

        // A one-minute limit, which the 120 idle seconds set below exceed.
        collective.Server.Config.InactivityTimeoutMinutes = 1;
        collective.Server.Config.MessageOfTheDay = "Welcome";
        try
        {
            engine.Status.Logout(false);
            engine.SignIn("bob", "bob-password");
            var shown = new List<string?>();
            // Records the logout message of every login action on each update, so the idle warning
            // is caught even if it is replaced between polls.
            engine.Status.OnPendingConsumerActionsUpdated += () =>
                shown.AddRange(engine.Status.GetPendingConsumerActions().OfType<AuthenticationLoginAction>().Select(a => a.LogoutErrorMessage?.Message));
            engine.UserSecondsIdle = 120;
            // ToList copies the list before searching it, since the handler can add to it from the
            // logic thread.
            ControllerClient.Eventually(() => shown.ToList().Contains(Shared.Client.Resources.I18NHelper.Localize("Warning.SignOutAfterIdle")));
            Assert.Equal(ConnectionStatus.Idle, engine.Status.ConnectionStatus);

            // The credentials are forgotten once; the next user sees only the message of their own sign-in.
            engine.UserSecondsIdle = 0;
            engine.SignIn("alice", "alice-password");
            // Exactly one message of the day, the one from alice's own sign-in.
            Assert.Single(engine.Status.GetPendingConsumerActions().OfType<MotdAction>());
        }
        finally
        {
            collective.Server.Config.InactivityTimeoutMinutes = 0;
            collective.Server.Config.MessageOfTheDay = null;
        }
    }
}

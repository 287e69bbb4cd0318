/*
 * Tests how remedies and other consumables become user actions in the ActionCenter, and what
 * answering them does. The first test signs a real ControllerClient in against the shared fixture.
 * Reason answers then land in the device claims, and an accepted one-time password changes the
 * claims token id. Consumed remedies show up as pending actions after Process, and asynchronous
 * answers are awaited with Eventually, using Process as the step repeated while polling. The
 * second test needs no controller and covers the message of the day and password warning actions.
 */
using Shared.Client.App.Platform;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Resources;
using Xunit;

namespace Shared.Tests.UserActions;

public class RemedyActionTests(CollectiveFixture collective) : IClassFixture<CollectiveFixture>
{
    [Fact]
    public void RemediesBecomeUserActionsWhoseAnswersGoOn()
    {
        using var client = new ControllerClient();
        var loginData = client.Initialize(collective.ControllerUrl, collective.Server.CaFingerprint, "local", "alice", "alice-password");
        client.LoginApi.Login(loginData, new AuthenticationDisplayMessages());
        var actionCenter = new ActionCenter(new ShortcutHandler());
        using var lifeCycle = new UserActionLifeCycleLogic(actionCenter, client.ControllerApi, client.DeviceClaimsHandler, loginData.IdentityProvider);
        var properties = new ConsumableProperties();

        lifeCycle.Consume(new RemedyDisplayMessage("Read this", "message-1", null), properties);
        lifeCycle.Consume(new RemedyReason("Why?", new RemedyProperties("why", Guid.Empty, "Reason"), "reason-1", null), properties);
        lifeCycle.Consume(new RemedyOtp("Code?", new RemedyProperties("mfa", Guid.NewGuid(), "MFA"), "otp-1", null), properties);
        lifeCycle.Process();
        // Pending actions keep the order in which they were consumed.
        Assert.Equal(new[] { "message-1", "reason-1", "otp-1" }, actionCenter.GetPendingConsumerActions().Cast<IUserAction>().Select(a => a.Id));

        ((MessageAction)actionCenter.GetUserActionFromId("message-1")).Respond();

        var reason = (ReasonAction)actionCenter.GetUserActionFromId("reason-1");
        // An answer of only whitespace counts as empty and is refused with the localized
        // EmptyAnswer message.
        reason.Respond(" ");
        Assert.Equal(I18NHelper.Localize("EmptyAnswer"), reason.ErrorMessage!.Message);
        reason.Respond("Working from home");
        // The accepted reason is stored in the device claims token under reason, keyed by the
        // remedy's name.
        Assert.Equal("Working from home", ((Dictionary<string, object>)client.DeviceClaimsHandler.DeviceClaimsToken.Plain["reason"])["why"]);

        // The token id before the code is answered; an accepted code is shown by this id changing.
        var signedIn = client.TokenProvider.ClaimsToken!.Info.TokenId;
        var otp = (OtpAction)actionCenter.GetUserActionFromId("otp-1");
        otp.Respond("000000");
        // Process is run on each poll so the life cycle can finish handling the answer.
        ControllerClient.Eventually(() => !otp.Processing, lifeCycle.Process);
        // Only the part before " (" is compared with InvalidOtp. The refused action stays
        // registered under its id so it can be answered again.
        Assert.Equal(DisplayMessages.InvalidOtp, otp.ErrorMessage!.Message.Split(" (")[0]);
        Assert.Same(otp, actionCenter.GetUserActionFromId("otp-1"));

        otp.Respond("123456");
        ControllerClient.Eventually(() => actionCenter.GetPendingConsumerActions().Count == 0, lifeCycle.Process);
        Assert.NotEqual(signedIn, client.TokenProvider.ClaimsToken!.Info.TokenId);

        // A push remedy is answered without a code.
        var pushProvider = collective.Server.Config.IdentityProviders.Single(p => p.Name == "push").Id;
        // The push provider's id comes from the server configuration, and the action is answered
        // with no code.
        lifeCycle.Consume(new RemedyOtp("Approve?", new RemedyProperties("push", pushProvider, "Push"), "push-1", null), properties);
        lifeCycle.Process();
        ((OtpAction)actionCenter.GetUserActionFromId("push-1")).Respond(null);
        ControllerClient.Eventually(() => actionCenter.GetPendingConsumerActions().Count == 0, lifeCycle.Process);

        // Answering one action of a group stops the running one-time password request of the same group.
        signedIn = client.TokenProvider.ClaimsToken!.Info.TokenId;
        // Both actions share group-2.
        lifeCycle.Consume(new RemedyDisplayMessage("Read this", "message-2", "group-2"), properties);
        lifeCycle.Consume(new RemedyOtp("Code?", new RemedyProperties("mfa", Guid.NewGuid(), "MFA"), "otp-2", "group-2"), properties);
        lifeCycle.Process();
        var grouped = (OtpAction)actionCenter.GetUserActionFromId("otp-2");
        grouped.Respond("123456");
        ((MessageAction)actionCenter.GetUserActionFromId("message-2")).Respond();
        // The code has already been sent when the message in the same group is answered, and this
        // Process stops the running request.
        lifeCycle.Process();
        ControllerClient.Eventually(() => !grouped.Processing);
        // An unchanged token id shows the grouped code never completed the sign-in.
        Assert.Equal(signedIn, client.TokenProvider.ClaimsToken!.Info.TokenId);
    }

    [Fact]
    public void MotdAndPasswordWarningShowAsActionsUntilDismissed()
    {
        var actionCenter = new ActionCenter(new ShortcutHandler());
        using var lifeCycle = new UserActionLifeCycleLogic(actionCenter, null!, null!, null!);

        // Unlike remedies, these actions are pending straight after Consume, without a call to
        // Process.
        lifeCycle.Consume(new List<Shared.Client.Logic.Components.UserAction.Interfaces.IConsumable>
        {
            MotdConsumable.GetFullScreen("Welcome"),
            new PasswordWarningConsumable("Your password expires", "2030-01-01")
        });

        var actions = actionCenter.GetPendingConsumerActions().Cast<UserAction>().ToList();
        Assert.True(Assert.IsType<MotdAction>(actions[0]).ShowFullscreen);
        Assert.Equal("2030-01-01", Assert.IsType<PasswordWarningAction>(actions[1]).Expires);

        // Responding to the message and dismissing the warning both clear them once Process has
        // run.
        actions[0].Respond();
        actions[1].Dismiss();
        lifeCycle.Process();
        Assert.Empty(actionCenter.GetPendingConsumerActions());
    }
}

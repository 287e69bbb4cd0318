/*
 * Tests app shortcuts without the engine. A ClientAppStore holds two apps, one of them blocked,
 * each with a DisplayMessage remedy. An AppInteractionHandler presses, cancels and synchronizes
 * them through a UserActionLifeCycleLogic and an ActionCenter, and every weblink the center sends
 * is collected in _opened. AnswerPendingRemedy answers the single pending action, then calls
 * Process and SynchronizeInteractions in that order, after which the tests expect the shortcut to
 * have opened or not.
 */
using Shared.Client.App.Platform;
using Shared.Client.Logic.Components.ClientApps.Interaction;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;
using Xunit;

namespace Shared.Tests.UserActions;

public class AppShortcutTests
{
    private readonly ActionCenter _actionCenter = new(new ShortcutHandler());
    private readonly UserActionLifeCycleLogic _lifeCycle;
    private readonly AppInteractionHandler _handler;
    private readonly List<string> _opened = new();

    public AppShortcutTests()
    {
        var store = new ClientAppStore();
        store.Replace(new[] { App("wiki", blocked: false), App("payroll", blocked: true) });
        _lifeCycle = new UserActionLifeCycleLogic(_actionCenter, null!, null!, null!);
        _handler = new AppInteractionHandler(store, _lifeCycle, _actionCenter);
        _actionCenter.OnSendWeblink += _opened.Add;
    }

    private static ClientApp App(string id, bool blocked) => new()
    {
        Id = id,
        DisplayName = id,
        Blocked = blocked,
        Data = { Uri = $"https://{id}.example.test/" },
        Remedies = { new ClientAppRemedy { Type = "DisplayMessage", Params = { ActionIdentifier = $"{id}-notice", Message = "Read first" } } }
    };

    /// <summary>
    /// Single throws unless exactly one action is pending, so each press must queue exactly one
    /// remedy.
    /// </summary>
    private void AnswerPendingRemedy()
    {
        ((UserAction)_actionCenter.GetPendingConsumerActions().Single()).Respond();
        _lifeCycle.Process();
        _handler.SynchronizeInteractions();
    }

    [Fact]
    public void TheRemedyComesFirstThenTheShortcutOpens()
    {
        // Pressing only queues the remedy; nothing opens until the remedy is answered.
        _handler.HandleAppPressed("wiki");
        Assert.Empty(_opened);

        AnswerPendingRemedy();

        Assert.Equal(new[] { "https://wiki.example.test/" }, _opened);
        Assert.Empty(_actionCenter.GetPendingConsumerActions());
    }

    [Fact]
    public void ABlockedAppDoesNotOpenAndCancellingDropsTheInteraction()
    {
        _handler.HandleAppPressed("payroll");
        // The blocked app's remedy is answered like any other, but its link is still not opened.
        AnswerPendingRemedy();
        Assert.Empty(_opened);

        _handler.HandleAppPressed("wiki");
        // Cancelling removes the pending remedy, and a later synchronize opens nothing for the
        // cancelled press.
        _handler.HandleAppCancelled("wiki");
        Assert.Empty(_actionCenter.GetPendingConsumerActions());
        _handler.SynchronizeInteractions();
        Assert.Empty(_opened);
    }
}

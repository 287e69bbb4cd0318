/*
 * Lets a UI read the pending actions and the app shortcuts, and subscribe to events about them.
 */
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// What a UI reads of the pending actions.
public interface IActionCenterConsumer
{
    event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
    event WeblinkActivatedDelegate OnSendWeblink;
    event SamlLinkDelegate OnSendSamlLink;
    event SendCurrentStateDelegate OnSendCurrentState;
    event AutoLoginCancelledDelegate OnAutoLoginCancelled;
    AppShortcutStore AppShortcutStore { get; }
    List<IAction> GetPendingConsumerActions();
    /// <summary>
    /// Looks up by IUserAction.Id.
    /// </summary>
    IUserAction GetUserActionFromId(string id);
    void SendCurrentState();
}

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// The session's queue of actions for the user.
public interface IActionCenter : IActionCenterSession, IActionCenterConsumer
{
    event AppShortcutLaunchedDelegate OnAppShortcutLaunched;
    event AppTriggeredDelegate OnAppTriggered;
    event AppCancelledDelegate OnAppCancelled;
    void CleanUp();
    void RequestNewInput(IAction action);
    void RemoveRequest(IAction action, bool silent = false);
}

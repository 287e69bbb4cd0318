namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// What a UI does to the pending actions of the current session.
public interface IActionCenterSession
{
    void ActivateAction(string id);
    void DeactivateAction(string id);
    void AppTriggered(string id);
    void AppCancelled(string id);
    void CancelAutoLogin();
    void SendSamlLink(string url, Guid? liveAppInstance);
    void SendWeblink(string url);
}

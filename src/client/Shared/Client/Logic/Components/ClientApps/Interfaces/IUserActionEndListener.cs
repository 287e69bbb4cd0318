namespace Shared.Client.Logic.Components.ClientApps.Interfaces;

public interface IUserActionEndListener
{
    /// <summary>
    /// Called once a user action has ended.
    /// </summary>
    void UserActionFinished();
}

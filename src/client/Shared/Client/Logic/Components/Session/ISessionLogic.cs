/*
 * Lets the app drive and inspect one profile's session without knowing its implementation. Process
 * advances it with the current time, while calls such as Suspend, Resume and Logout feed events
 * into it.
 */
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Session;

/// The session of one profile: its sign-in, its connected sites and its user actions.
public interface ISessionLogic : IDisposable
{
    IActionCenter ActionCenter { get; }
    ControllerDefinedClientSettings ClientSettings { get; }
    string HelpUrl { get; }
    SessionDetailsHandler SessionDetailsHandler { get; }
    ConnectionStatus ConnectionStatus { get; }
    bool IsSuspended { get; }
    Profile Profile { get; }
    /// <summary>
    /// SelectSessionLogic tries a group's sessions in ascending order of this value.
    /// </summary>
    DateTimeOffset UnavailableAt { get; }
    void LogExtraInfo(string systemTempDir);
    void Suspend(bool byPolicy = false);
    void Resume();
    void Process(Time currentTime);
    void Logout(bool removeCredentials, ErrorMessage errorMessage = null);
    void PortalBannerShown();
    void HandleProfileConfigurationChanged(Func<Task> applyProfileConfiguration);
    void AbortPendingUserActions(Type type);
    /// <summary>
    /// SelectSessionLogic passes its own token here and stops at the first session that returns
    /// true.
    /// </summary>
    bool IsControllerReachable(CancellationToken cancellationToken);
    void EvaluateIdleTimeout(int userSecondsIdle, Time currentTime);
}

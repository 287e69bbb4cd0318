/*
 * Defines the session's states. Each one carries the ConnectionStatus the UI shows and hands its
 * tick to SessionLogic. Idle accepts any next state, LoggingIn only LoggedIn, LoggedIn only
 * Disconnecting, and Disconnecting only LoggingIn, so a session cycles through sign-in, signed in
 * and sign-out.
 */
using Shared.Client.Logic.Components.Ui;
using Time = Shared.Base.Types.Time;

namespace Shared.Client.Logic.Components.Session;

public abstract class SessionLogicState : InternalState<SessionLogic>
{
    protected SessionLogicState(SessionLogic logic, ConnectionStatus connectionStatus) : base(logic)
    {
        ConnectionStatus = connectionStatus;
    }

    public ConnectionStatus ConnectionStatus { get; set; }
}

/// Before the first sign-in.
internal class IdleState(SessionLogic logic) : SessionLogicState(logic, ConnectionStatus.Idle)
{
    protected override bool IsValidTransition(IInternalState newState) => true;

    public override void Process(Time currentTime)
    {
        // NOP: the session starts signing in at once.
    }

    public override string ToString() => "idle";
}

/// Signing in; a logout meanwhile reaches the sign-in itself.
internal class LoggingInState(SessionLogic logic) : SessionLogicState(logic, ConnectionStatus.Idle)
{
    protected override bool IsValidTransition(IInternalState newState) => newState is LoggedInState;

    public override void Process(Time currentTime) => Logic.ProcessLoggingIn(currentTime);

    public override string ToString() => "logging in";
}

/// Signed in: connecting the sites, then connected, updating or suspended. Connecting shows for at most the timeout.
internal class LoggedInState(SessionLogic logic, int connectingStatusTimeout) : SessionLogicState(logic, ConnectionStatus.Connecting)
{
    /// <summary>
    /// When the current Connecting period began. It is null until the first Process.
    /// </summary>
    private Time? _since;

    protected override bool IsValidTransition(IInternalState newState) => newState is DisconnectingState;

    public override void Process(Time currentTime)
    {
        _since ??= currentTime;
        Logic.ProcessSubLogic(currentTime);

        var sites = Logic.GetConnectedSites();
        // Suspended wins first. Next comes Connecting, while no site is connected and fewer than
        // connectingStatusTimeout seconds have passed since _since. Then comes Updating, while the
        // logic works and not all sites are connected. Otherwise the status is Connected. Example:
        // with a timeout of 10 and no sites, after 12 seconds the status is Updating while working
        // and Connected when not.
        var status = Logic.IsSuspended ? ConnectionStatus.Suspended
            : sites == SessionLogic.ConnectedSitesStatus.None && currentTime.Seconds - _since.Value.Seconds < connectingStatusTimeout ? ConnectionStatus.Connecting
            : Logic.Status == LogicStatus.Working && sites != SessionLogic.ConnectedSitesStatus.All ? ConnectionStatus.Updating
            : ConnectionStatus.Connected;
        if (status == ConnectionStatus)
        {
            return;
        }

        if (status == ConnectionStatus.Connecting)
        {
            // A new Connecting period restarts the timer, so each one gets the full timeout.
            _since = currentTime;
        }

        ConnectionStatus = status;
        Logic.HandleConnectionStatusChanged();
    }

    public override string ToString() => "logged in";
}

/// Signing out; it signs in again afterwards.
internal class DisconnectingState(SessionLogic logic) : SessionLogicState(logic, ConnectionStatus.Disconnecting)
{
    protected override bool IsValidTransition(IInternalState newState) => newState is LoggingInState;

    public override void Process(Time currentTime) => Logic.ProcessDisconnecting();

    public override string ToString() => "disconnecting";
}

/*
 * Drives the client through idle, setup and profile states on a polling loop. Start blocks the
 * calling thread. On each pass it first applies any queued state, then lets the current state call
 * back into ProcessSetup or ProcessProfile, then sleeps the configured milliseconds.
 * Status-provider and setup events only queue changes, so they take effect at the start of the
 * next pass, while ProcessSetup switches at once. Shutdown and the shutdown event clear the run
 * flag, which ends the loop after the current pass.
 */
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Extensions;
using Time = Shared.Base.Types.Time;

namespace Shared.Client.Logic;

public class BusinessLogic : IStateLogic, IDisposable
{
    private readonly SetupLogic _setupLogic;
    private readonly StatusProvider _statusProvider;
    private readonly SessionCollectionLogic _sessionCollectionLogic;
    private readonly int _processLoopWait;
        
    private BusinessLogicState _internalState;
    /// <summary>
    /// Pending state set by events and by ProcessProfile; a later queue call overwrites an earlier
    /// one before it is applied.
    /// </summary>
    private BusinessLogicState _queuedState;
    private bool _keepRunning = true;

    public BusinessLogic(SetupLogic setupLogic, StatusProvider statusProvider, SessionCollectionLogic sessionCollectionLogic, int processLoopWait, bool waitForReady = true)
    {
        _internalState = new IdleState(this);

        _processLoopWait = processLoopWait;

        _setupLogic = setupLogic;
        _setupLogic.OnSetupWillBeUpdated += HandleOnSetupWillBeUpdated;

        _sessionCollectionLogic = sessionCollectionLogic;

        _statusProvider = statusProvider;
        _statusProvider.OnReady += HandleOnReady;
        _statusProvider.OnCleanUpState += HandleOnCleanUpState;
        _statusProvider.OnShutdown += HandleOnShutdown;
            
        // Without waiting for the ready event, auto-login is turned off and the logic moves
        // straight from idle to setup, which idle always allows.
        if (!waitForReady)
        {
            _sessionCollectionLogic.ShouldAutoLogin = false;
            UpdateInternalState(new SetupState(this));
        }
    }

    public void Dispose()
    {
        Debug.Log.Debug("Begin dispose");
        Shutdown();
        _sessionCollectionLogic.Dispose();

        _statusProvider.OnReady -= HandleOnReady;
        _statusProvider.OnCleanUpState -= HandleOnCleanUpState;
        _statusProvider.OnShutdown -= HandleOnShutdown;
        _setupLogic.OnSetupWillBeUpdated -= HandleOnSetupWillBeUpdated;
            
        Debug.Log.Debug("Dispose completed");
    }
        
    public void Shutdown()
    {
        _keepRunning = false;
    }

    public void Start()
    {
        // The flag is only checked here, so a shutdown request ends the loop after the running
        // Process call and sleep finish.
        while (_keepRunning)
        {
            var currentTime = Time.GetTimeInSecondsSinceStart();
            Process(currentTime);

            Thread.Sleep(_processLoopWait);
        }
    }
        
    private void Process(Time currentTime)
    {
        // Applying the queued state first means the state processed below reflects any change
        // requested since the last pass.
        UpdateToQueuedState();
        _internalState.Process(currentTime);
    }

    public void ProcessSetup(Time currentTime)
    {
        var result = _setupLogic.Process(currentTime);
        // While setup reports false it stays in setup and retries next pass; no switch is made if
        // shutdown was requested during the call.
        if (!result || !_keepRunning)
        {
            return;
        }
        
        UpdateInternalState(new ProfileState(this));
    }

    public void ProcessProfile(Time currentTime)
    {
        var result = _sessionCollectionLogic.Process(currentTime);
        // A false result queues a return to setup for the next pass instead of switching in the
        // middle of the profile call.
        if (!result)
        {
            QueueState(new SetupState(this));
        }
    }

    public void PrepareState(IInternalState internalState)
    {
        Debug.Log.Debug("Prepare state '" + internalState.PrintClassName() + "'");

        // && binds tighter than ||, so the current state is sent for every profile state, but for
        // setup only when no setup exists and no migration is pending.
        if (internalState is SetupState && !_statusProvider.AppSettings.Setup.Created && !_setupLogic.WillMigrate || 
            internalState is ProfileState)
        {
            _statusProvider.SendCurrentState();
        }
    }

    public void DiscardState(IInternalState internalState)
    {
        Debug.Log.Debug("Discard state '" + internalState.PrintClassName() + "'");
    }

    private void QueueState(BusinessLogicState queuedState)
    {
        Debug.Log.Debug("Queuing state '" + queuedState.PrintClassName() + "'");
        _queuedState = queuedState;
    }
       
    private void UpdateToQueuedState()
    {
        if (_queuedState == null)
        {
            return;
        }

        Debug.Log.Debug($"Queued state ['{_queuedState}']");
        UpdateInternalState(_queuedState);
        _queuedState = null;
    }

    private void UpdateInternalState(BusinessLogicState newState)
    {
        // The current state decides whether the move is allowed; rejected moves are dropped
        // silently, for example setup to setup or profile to profile.
        var result = _internalState.DoTransition(newState);
        if (!result)
        {
            return;
        }
            
        Debug.Log.Debug($"NewLogicState ['{newState}', prev '{_internalState}']");
        _internalState = newState;
    }

    private void HandleOnReady()
    {
        // Ready only starts setup from idle; ready events in other states are ignored.
        if (_internalState is IdleState)
        {
            QueueState(new SetupState(this));
        }
    }
    
    private void HandleOnCleanUpState()
    {
        // Drops a pending change but leaves the current state as it is.
        _queuedState = null;
    }

    private void HandleOnShutdown()
    {
        Debug.Log.Debug("Shutdown requested");
        _keepRunning = false;
    }

    private void HandleOnSetupWillBeUpdated(bool autoLogin = false)
    {
        if (_internalState is IdleState)
        {
            return;
        }

        // From profile a return to setup is queued; if already in setup, only the auto-login flag
        // changes.
        if (_internalState is not SetupState)
        {
            QueueState(new SetupState(this));
        }
        _sessionCollectionLogic.ShouldAutoLogin = autoLogin;
    }
}

/*
 * Runs one UI call's logic, pushes the current state after a success, and wraps the outcome in an
 * EmpowerResponse; it also forwards sign-out, quit, suspend and resume to the StatusProvider.
 */
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

/// Runs the UI's calls against the StatusProvider; once the UI is gone, its calls are refused.
public class EmpowerIncomingContractLogic(StatusProvider statusProvider) : IDisposable
{
    /// <summary>
    /// Marked volatile, so a Dispose made on another thread is seen by later calls.
    /// </summary>
    private volatile bool _disposed;

    public object ContractResponse<TContract>(EmpowerContractLogic<TContract> contractLogic)
    {
        // After Dispose, every call throws ObjectDisposedException instead of reaching the
        // StatusProvider.
        ObjectDisposedException.ThrowIf(_disposed, this);
        try
        {
            var data = contractLogic.Process(statusProvider);
            // This runs only when Process succeeds, so the UI receives the state that the call
            // produced.
            statusProvider.SendCurrentState();
            return new EmpowerResponse { Success = true, Data = data };
        }
        catch (ErrorMessageException e)
        {
            Log.Info($"{contractLogic.GetType().Name} refused: {e.Message}");
            // Only an ErrorMessageException becomes a failed response; any other exception
            // propagates to the caller.
            return new EmpowerResponse { Success = false, Error = e.Message };
        }
    }

    /// Sign out, or quit the client.
    public void Logout(bool quit)
    {
        if (quit) statusProvider.Shutdown();
        else statusProvider.Logout(false);
    }

    public void Suspend() => statusProvider.Suspend();

    public void Resume() => statusProvider.Resume();

    public void Dispose() => _disposed = true;
}

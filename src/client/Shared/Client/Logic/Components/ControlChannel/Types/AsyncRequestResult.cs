namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// The outcome of a control-channel request: its result, or the error the gateway answered with.
public class AsyncRequestResult<T>(T result, Exception? error = null)
{
    public T Result { get; } = result;
    public Exception? Error { get; } = error;
}

/*
 * CreateRequest hands out a callback that logs the answer and stores it under a lock. The logic
 * thread polls ResultCollected until it is true, then calls GetResult.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ControlChannel;

/// Collects the answer of one request; the logic thread polls it.
public class ControlChannelRequestHandler(string debugName) : IControlChannelRequestHandler
{
    private readonly object _lock = new();
    private AsyncRequestResult<bool>? _result;

    public Action<AsyncRequestResult<bool>, string> CreateRequest()
    {
        return (result, requester) =>
        {
            Log.Debug($"[{debugName}] {requester} answered: {result.Result} {result.Error?.Message}");
            // A later answer replaces an earlier one.
            lock (_lock) _result = result;
        };
    }

    public bool ResultCollected()
    {
        lock (_lock) return _result != null;
    }

    public bool GetResult()
    {
        AsyncRequestResult<bool>? result;
        lock (_lock) result = _result;
        if (result?.Error != null)
        {
            throw result.Error;
        }

        // Returns false before any answer arrives, as well as when the answer is false.
        return result?.Result ?? false;
    }
}

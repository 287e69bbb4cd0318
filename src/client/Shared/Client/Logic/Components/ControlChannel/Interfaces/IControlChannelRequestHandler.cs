namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

public interface IControlChannelRequestHandler
{
    bool ResultCollected();
    /// The gateway's answer; rethrows the error it answered with.
    bool GetResult();
}

namespace Shared.Client.Logic.Components.ControlChannel.Types;

public class SessionRemoved(string reason)
{
    /// <summary>
    /// Holds the reason text as received, empty or not.
    /// </summary>
    public string Reason { get; } = reason;
}

namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// Whether the control channel is currently linked.
/// </summary>
public enum Connection
{
    Connected,
    Disconnected
}

/*
 * Names the states of the client's connection, from idle to disconnecting.
 */
namespace Shared.Client.Logic.Components.Ui;

public enum ConnectionStatus
{
    Idle,
    Connecting,
    Connected,
    Updating,
    Suspended,
    Disconnecting
}

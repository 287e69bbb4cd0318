/*
 * Whether the link to the VPN driver service is up, reported through
 * CommunicationStatusChangedDelegate.
 */
namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public enum VpnDriverCommunicationStatus
{
    Connected,
    Disconnected
}

public delegate void CommunicationStatusChangedDelegate(VpnDriverCommunicationStatus status);

using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// Carries the sites' control-channel messages between the engine and the VPN driver.
public interface IVpnDriverControlChannelCommunication
{
    event ControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
    event ControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;
    event ConnectionChangedDelegate OnConnectionChanged;
    void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract);
}

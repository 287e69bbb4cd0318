/*
 * Adapts VpnDriverCommunication to IVpnDriver and IVpnDriverControlChannelCommunication by
 * re-raising its events and forwarding calls. It tracks the last deployed SiteConfig in _deployed,
 * so syncing the same config again is skipped. The deployment is forgotten when the service
 * disconnects, which makes OutOfSync true after a reconnect until the next SynchronizeSiteConfig.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver;

/// The VPN driver service, reached through VpnDriverCommunication, as the engine's VPN driver.
public class VpnDriverGeneric : IVpnDriver, IVpnDriverControlChannelCommunication
{
    private readonly VpnDriverCommunication _communication;
    /// <summary>
    /// The SiteConfig last sent with Deploy, or null when nothing is known to be deployed on the
    /// service.
    /// </summary>
    private SiteConfig? _deployed;

    public VpnDriverGeneric(VpnDriverCommunication communication)
    {
        _communication = communication;
        _communication.OnStatusChanged += status =>
        {
            Connected = status == VpnDriverCommunicationStatus.Connected;
            // Forgetting the deployment on disconnect makes the next SynchronizeSiteConfig deploy
            // again even with the same config.
            if (!Connected) _deployed = null;
            OnConnectionChanged?.Invoke(Connected);
        };
        _communication.OnError += (code, message) => OnError?.Invoke(code, message);
        _communication.OnSiteStatusChanged += (sites, ip4, ip6) => OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
        _communication.OnNetworkIdleStatusReceived += seconds => OnNetworkIdleStatus?.Invoke(seconds);
        _communication.OnSendToMessageReceived += (siteId, message) => OnControlChannelMessageReceived?.Invoke(siteId, message);
        _communication.OnSendToErrorReceived += siteId => OnControlChannelErrorReceived?.Invoke(siteId);
    }

    public string DriverName => "VPN driver service";
    public bool Connected { get; private set; }
    /// <summary>
    /// True while connected with nothing deployed, as right after a reconnect.
    /// </summary>
    public bool OutOfSync => Connected && _deployed == null;

    public event SiteStatusChangedDelegate? OnSiteStatusChanged;
    public event ErrorDelegate? OnError;
    public event ConnectionChangedDelegate? OnConnectionChanged;
    public event NetworkIdleStatusDelegate? OnNetworkIdleStatus;
    public event ControlChannelMessageReceivedDelegate? OnControlChannelMessageReceived;
    public event ControlChannelErrorReceivedDelegate? OnControlChannelErrorReceived;

    public void Connect() => _communication.Connect();

    /// Undeploys and disconnects.
    public void Close()
    {
        // UnDeploy is sent only when connected with something deployed; the deployment is
        // forgotten and the link closed either way.
        if (Connected && _deployed != null)
        {
            _communication.UnDeploy();
        }

        _deployed = null;
        _communication.Close();
    }

    public void SetLogLevel(LogLevel logLevel) => _communication.SetLogLevel(logLevel);

    public void SynchronizeSiteConfig(SiteConfig siteConfig)
    {
        // The == here compares by reference unless SiteConfig overloads it; a match skips Deploy.
        if (_deployed == siteConfig) return;
        _communication.Deploy(siteConfig);
        _deployed = siteConfig;
    }

    /// <summary>
    /// Calls Disconnect once for each disconnected gateway, in list order.
    /// </summary>
    public void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites) => disconnectedSites.ForEach(_communication.Disconnect);

    public void LogExtraInfo() => _communication.LogExtraInfo();

    public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract) => _communication.SendToMessage(contract);
}

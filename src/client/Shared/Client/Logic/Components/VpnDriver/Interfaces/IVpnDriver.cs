/*
 * Contract the engine uses to drive a VPN driver: connect, deploy site configs, report
 * disconnected gateways, and receive status, error, connection and idle events.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

/// Deploys the sites' tunnels and reports their statuses.
public interface IVpnDriver
{
    string DriverName { get; }
    bool Connected { get; }
    bool OutOfSync { get; }
    event SiteStatusChangedDelegate OnSiteStatusChanged;
    event ErrorDelegate OnError;
    event ConnectionChangedDelegate OnConnectionChanged;
    event NetworkIdleStatusDelegate OnNetworkIdleStatus;
    void Connect();
    void Close();
    void SetLogLevel(LogLevel logLevel);
    void SynchronizeSiteConfig(SiteConfig siteConfig);
    void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites);

    /// <summary>
    /// A default method that does nothing, so only drivers with more to log need to implement it.
    /// </summary>
    void LogExtraInfo()
    {
    }
}

/*
 * Declares the device calls that connect, deploy configuration with certificates, report each
 * site's tunnel status and log out.
 */
using Shared.Vpn;

namespace Shared.Proxy;

/// The device that carries the sites' tunnels.
public interface IVpnDevice
{
    void Connect();
    void Deploy(string deploymentJson, string p12, string ca);
    void SetSiteStatus(string site, string? gatewayId, string? gatewayHost, string? gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode);
    void Logout(bool undeploy = true);
}

/*
 * Converts a site configuration into the deployment sent to the VPN device, and one site's driver
 * report into a status map keyed by site name. Sites with no gateways are left out, and each
 * gateway address is split into a hostname and a port.
 */
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Vpn;

public static class SiteConfigToDeploy
{
    /// <summary>
    /// Port used when a gateway address has no port that can be parsed.
    /// </summary>
    private const int DefaultPort = 443;

    public static VpnDeployment ConvertToVpnDeployment(SiteConfig siteConfig)
    {
        // A site with an empty Gateways list is dropped here, so it never reaches the device.
        return new VpnDeployment
        {
            Sites = siteConfig.Sites.Where(site => site.Gateways.Count > 0).Select(site => new VpnSite
            {
                Name = site.Name,
                Ip4 = site.AllocatedIpv4,
                Ip6 = site.AllocatedIpv6,
                Routes = site.Routes,
                ExcludedRoutes = site.ExcludedRoutes,
                EntitlementBasedRouting = site.EntitlementBasedRouting,
                SpaConfigWithMode = site.SpaConfigWithMode,
                Gateways = site.Gateways.Select(gateway =>
                {
                    var separator = gateway.Address.LastIndexOf(':');
                    // The address has a port only if the last colon is not at index 0, is either
                    // the only colon or follows ']', and is followed by an integer. For example,
                    // "gw:8443" gives host "gw" and port 8443, and "[fe80::1]:500" gives host
                    // "[fe80::1]" with its brackets kept and port 500. "fe80::1" and ":443" are
                    // kept whole with port 443.
                    var hasPort = separator > 0 && (gateway.Address.IndexOf(':') == separator || gateway.Address[separator - 1] == ']') && int.TryParse(gateway.Address[(separator + 1)..], out _);
                    return new VpnGateway
                    {
                        Id = gateway.Id,
                        Hostname = hasPort ? gateway.Address[..separator] : gateway.Address,
                        Port = hasPort ? int.Parse(gateway.Address[(separator + 1)..]) : DefaultPort,
                        Protocol = gateway.Protocol,
                        Weight = gateway.Weight
                    };
                }).ToList()
            }).ToList(),
            DnsServers = siteConfig.DnsServers,
            SearchDomains = siteConfig.SearchDomains,
            ProxyAutoConfigUrl = siteConfig.ProxyAutoConfigUrl,
            ProxyAutoConfigUrlPersist = siteConfig.ProxyAutoConfigUrlPersist
        };
    }

    /// The site's status as the driver reports it, by site name.
    public static Dictionary<string, SiteStatus> ConvertToSiteStatus(string site, string? gatewayId, string? gatewayHost,
        string? gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode)
    {
        // Up maps to "connected" and Connected maps to "connecting". Down, or any other value,
        // maps to "disconnected".
        var text = status switch
        {
            VpnSiteStatus.Up => "connected",
            VpnSiteStatus.Connected => "connecting",
            _ => "disconnected"
        };
        // Holds exactly one entry, keyed by the site name given.
        return new Dictionary<string, SiteStatus>
        {
            [site] = new() { GatewayId = gatewayId, Host = gatewayHost, Ip = gatewayIp, Status = text, VpnErrorCode = vpnErrorCode }
        };
    }
}

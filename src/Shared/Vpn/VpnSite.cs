using Shared.Client.Spa;

namespace Shared.Vpn;

/// A site as the VPN device deploys it; Name is the site's id on the control channel.
public class VpnSite
{
    public string Name { get; set; } = "";
    public string? Ip4 { get; set; }
    public string? Ip6 { get; set; }
    public List<string> Routes { get; set; } = new();
    public List<string> ExcludedRoutes { get; set; } = new();
    public List<VpnGateway> Gateways { get; set; } = new();
    public SpaConfigWithMode? SpaConfigWithMode { get; set; }
    public bool EntitlementBasedRouting { get; set; }
}

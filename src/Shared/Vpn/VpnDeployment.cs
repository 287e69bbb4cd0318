using Shared.Utility.Json;

namespace Shared.Vpn;

/// Everything the VPN device deploys; two deployments with the same content are equal.
public class VpnDeployment
{
    public List<VpnSite> Sites { get; set; } = new();
    public List<string>? DnsServers { get; set; }
    public List<string>? SearchDomains { get; set; }
    public string? ProxyAutoConfigUrl { get; set; }
    public bool ProxyAutoConfigUrlPersist { get; set; }

    public override bool Equals(object? obj) => obj is VpnDeployment other && other.ToJson() == this.ToJson();

    public override int GetHashCode() => this.ToJson().GetHashCode();
}

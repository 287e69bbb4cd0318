using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types;

/// What the VPN driver deploys: the sites and the certificates their tunnels use.
public class SiteConfig
{
    public List<Site> Sites { get; set; } = new();
    /// The VPN client certificate with its key, base64 PKCS#12.
    public string ClientCertificateP12 { get; set; } = "";
    /// The Controller's CA, base64 DER.
    public string CaCert { get; set; } = "";
    public List<string>? DnsServers { get; set; }
    public List<string>? SearchDomains { get; set; }
    public string? ProxyAutoConfigUrl { get; set; }
    public bool ProxyAutoConfigUrlPersist { get; set; }

    public override string ToString() => $"Sites: {string.Join(", ", Sites.Select(site => site.Name))}";
}

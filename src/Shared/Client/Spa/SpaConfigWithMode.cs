namespace Shared.Client.Spa;

/// The single packet authorization a site's gateways expect before TLS.
public record SpaConfigWithMode
{
    public string Mode { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Key { get; set; }
}

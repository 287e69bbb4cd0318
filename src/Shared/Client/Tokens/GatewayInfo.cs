namespace Shared.Client.Tokens;

public class GatewayInfo
{
    public string Name { get; set; } = "";
    /// host:port of the gateway's TLS tunnel.
    public string Host { get; set; } = "";
    public string VpnProtocol { get; set; } = "tls";
    public int Weight { get; set; } = 100;
}

/*
 * Describes one gateway of a site; the address settings are serialized, while the health and
 * dead-time fields are not.
 */
using System.Text.Json.Serialization;

namespace Shared.Vpn;

public class VpnGateway
{
    public string Id { get; set; } = "";
    public string Hostname { get; set; } = "";
    public int Port { get; set; } = 443;
    /// tls or dtls.
    public string Protocol { get; set; } = "tls";
    public int Weight { get; set; } = 100;

    /// <summary>
    /// Marked JsonIgnore, so VpnDeployment's JSON-based equality does not see these values.
    /// </summary>
    [JsonIgnore] public uint AppsTotal { get; set; }
    [JsonIgnore] public uint AppsUnhealthy { get; set; }
    [JsonIgnore] public DateTime AppsHealthTime { get; set; }
    [JsonIgnore] public DateTime DeadAt { get; set; }
}

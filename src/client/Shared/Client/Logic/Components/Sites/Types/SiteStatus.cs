using System.Text.Json.Serialization;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types;

/// A site's tunnel as the driver reports it; SiteState follows the status text.
public class SiteStatus
{
    [JsonPropertyName("gw-id")] public string? GatewayId { get; set; }
    [JsonPropertyName("host")] public string? Host { get; set; }
    [JsonPropertyName("ip")] public string? Ip { get; set; }
    /// disconnected, connecting or connected.
    [JsonPropertyName("status")] public string Status { get; set; } = "disconnected";
    [JsonPropertyName("error")] public VpnErrorCode VpnErrorCode { get; set; }

    [JsonIgnore]
    public SiteState SiteState => Status switch
    {
        "connected" => SiteState.Connected,
        "connecting" => SiteState.Connecting,
        _ => SiteState.Disconnected
    };

    public override string ToString() => $"{Status} {GatewayId} {Host} {Ip} {VpnErrorCode}";
}

using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts;

/// A JSON-RPC message to or from a site's gateway.
public class VpnDriverControlChannelMessageContract
{
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("site-id")] public string SiteId { get; set; } = "";
    [JsonPropertyName("message")] public object Message { get; set; }
}

using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// A remedy action as received. Every field the JSON omits stays an empty string, never null.
/// </summary>
public class RemedyActionContract
{
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("message")] public string Message { get; set; } = "";
    [JsonPropertyName("actionIdentifier")] public string ActionIdentifier { get; set; } = "";
    [JsonPropertyName("claimSuffix")] public string ClaimSuffix { get; set; } = "";
    [JsonPropertyName("providerId")] public string ProviderId { get; set; } = "";
}

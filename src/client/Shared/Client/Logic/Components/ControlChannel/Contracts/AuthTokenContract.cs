/*
 * A versioned gateway message carrying up to three tokens; each token stays null when its field is
 * absent from the JSON.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class AuthTokenContract : IGatewayContract
{
    [JsonPropertyName("version")] public int Version { get; set; }
    [JsonPropertyName("claimsToken")] public string? ClaimsToken { get; set; }
    [JsonPropertyName("untrustedClaimsToken")] public string? UntrustedClaimsToken { get; set; }
    [JsonPropertyName("entitlementToken")] public string? EntitlementToken { get; set; }
}

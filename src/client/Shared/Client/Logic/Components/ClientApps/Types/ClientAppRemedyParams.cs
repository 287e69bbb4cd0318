/*
 * JSON parameters of a remedy. RemedyCreation uses the message and action identifier for every
 * type, but passes the claim suffix and provider id only to OTP, password and reason remedies.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ClientApps.Types;

public class ClientAppRemedyParams
{
    [JsonPropertyName("actionIdentifier")]
    public string ActionIdentifier { get; set; } = "";
    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
    [JsonPropertyName("claimSuffix")]
    public string? ClaimSuffix { get; set; }
    [JsonPropertyName("providerId")]
    public string? ProviderId { get; set; }
}

using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ClientApps.Types;

/// What the user has to do before an app shortcut opens.
public class ClientAppRemedy
{
    /// DisplayMessage, OtpAuthentication, PasswordAuthentication or Reason.
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";
    /// Remedies of one group are offered together; one answer is enough.
    [JsonPropertyName("groupId")]
    public string? GroupId { get; set; }
    [JsonPropertyName("active")]
    public bool Active { get; set; } = true;
    [JsonPropertyName("params")]
    public ClientAppRemedyParams Params { get; set; } = new();
}

using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// A message for the user. Fields missing from the JSON stay empty strings.
/// </summary>
public class DisplayMessageContract
{
    [JsonPropertyName("message")] public string Message { get; set; } = "";
    [JsonPropertyName("actionIdentifier")] public string ActionIdentifier { get; set; } = "";
}

/*
 * A JSON group of remedy actions with an optional group id and a display name that defaults to
 * empty.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// Remedies of which the user answers one.
public class OneOfContract
{
    [JsonPropertyName("groupId")] public string? GroupId { get; set; }
    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
    [JsonPropertyName("actions")] public List<RemedyActionContract> Actions { get; set; } = new();
}

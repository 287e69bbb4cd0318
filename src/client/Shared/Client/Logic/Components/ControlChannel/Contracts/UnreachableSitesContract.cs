/*
 * A versioned gateway message listing site names; an absent list reads as empty.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

public class UnreachableSitesContract : IGatewayContract
{
    [JsonPropertyName("version")] public int Version { get; set; }
    [JsonPropertyName("sites")] public IEnumerable<string> Sites { get; set; } = [];
}

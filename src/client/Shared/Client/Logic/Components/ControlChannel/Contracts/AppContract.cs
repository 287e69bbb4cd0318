/*
 * An app as it appears in a gateway's apps message, under its JSON names. ClientAppParser copies
 * each field into a ClientApp, and the url and icon go into its data.
 */
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// An app shortcut as a gateway sends it.
public class AppContract
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    [JsonPropertyName("url")]
    public string Url { get; set; } = "";
    [JsonPropertyName("icon")]
    public string? Icon { get; set; }
    [JsonPropertyName("blocked")]
    public bool Blocked { get; set; }
    [JsonPropertyName("remedies")]
    public List<ClientAppRemedy> Remedies { get; set; } = new();
}

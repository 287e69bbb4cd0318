/*
 * The name and version of the UI's browser, read from lowercase JSON fields; ToString joins them
 * with a space.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// The browser of a web UI.
public class BrowserInformation
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("version")] public string? Version { get; set; }

    public override string ToString() => $"{Name} {Version}";
}

using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// The secure storage's blob that a web UI keeps for the client.
public class StoredSettingsContract
{
    [JsonPropertyName("storedSettingsBlob")] public string StoredSettingsBlob { get; init; } = "";
}

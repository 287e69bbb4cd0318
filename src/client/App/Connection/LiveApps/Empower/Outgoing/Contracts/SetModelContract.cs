using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// The whole UI model; its members are the top-level fields of the notification.
public class SetModelContract
{
    [JsonExtensionData] public Dictionary<string, object?> Model { get; init; } = new();
}

/*
 * Payload naming one item by Id, which is an empty string by default.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class AppTriggeredContract
{
    public string Id { get; set; } = "";
}

/*
 * Payload naming a user action by id, used by the deactivate and push handlers.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class UserActionContract
{
    public string Id { get; set; } = "";
}

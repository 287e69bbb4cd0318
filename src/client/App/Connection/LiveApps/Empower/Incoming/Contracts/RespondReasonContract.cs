/*
 * Payload pairing an action id with a reason text, both empty by default.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class RespondReasonContract
{
    public string Id { get; set; } = "";
    public string Reason { get; set; } = "";
}

/*
 * Payload holding an OTP action's id and the PIN that answers it.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class RespondMfaContract
{
    public string Id { get; set; } = "";
    public string Pin { get; set; } = "";
}

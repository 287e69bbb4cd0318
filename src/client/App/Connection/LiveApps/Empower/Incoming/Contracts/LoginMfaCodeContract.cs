/*
 * A one-time code or a FIDO2 PIN; empty when it is not sent.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginMfaCodeContract
{
    public string Pin { get; set; } = "";
}

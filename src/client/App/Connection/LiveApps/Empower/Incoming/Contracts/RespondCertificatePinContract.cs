/*
 * A certificate PIN answer for the user action with Id.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class RespondCertificatePinContract
{
    public string Id { get; set; } = "";
    public string Pin { get; set; } = "";
}

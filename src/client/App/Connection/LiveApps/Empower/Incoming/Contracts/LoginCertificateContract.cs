/*
 * The certificate sign-in call; LoginCertificatePinContractLogic copies just Pin and CancelPin
 * from it.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

public class LoginCertificateContract
{
    public string? Thumbprint { get; set; }
    public string? Pin { get; set; }
    public bool CancelPin { get; set; }
    public bool Refresh { get; set; }
}

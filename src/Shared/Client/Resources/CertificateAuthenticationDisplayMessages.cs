/*
 * Replaces the generic failure text with the certificate-failure message.
 */
namespace Shared.Client.Resources;

public class CertificateAuthenticationDisplayMessages : AuthenticationDisplayMessages
{
    public override string AuthenticationFailed => DisplayMessages.CertificateFailed;
}

/*
 * Signs in with a chosen certificate. AddAuthentication puts the certificate's raw bytes, as
 * Base64, and the device id signed with it into the request, and throws when no certificate is
 * chosen.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;

namespace Shared.Client.Logic;

/// Sign-in with a client certificate: the certificate and data signed with its key go to the Controller.
public class CertificateProvider : IdentityProvider
{
    public SecureCertificate? SecureCertificate { get; set; }

    public override void DiscardToken(bool includingCredentials = true)
    {
        if (includingCredentials)
        {
            // Only the stored PIN is dropped, and only when credentials go too; the chosen
            // certificate itself stays set.
            SecureCertificate?.RemoveCertificatePin();
        }
    }

    /// <summary>
    /// Null when no certificate is chosen.
    /// </summary>
    public override string? CreateDistinguishedOnBoardingCookieKey() => SecureCertificate?.Name.ToLowerInvariant();

    public override void AddAuthentication(AuthenticationRequestContract request)
    {
        if (SecureCertificate == null)
        {
            throw new ArgumentException("No certificate was chosen.");
        }

        using var certificate = SecureCertificate.Open();
        request.Certificate = Convert.ToBase64String(certificate.RawData);
        request.SignedData = SecureCertificate.Sign(request.DeviceId);
    }
}

/*
 * Creates 2048-bit RSA key pairs and joins a PEM certificate signed for such a key with its
 * private key, exported as base64 PKCS#12.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Shared.Client.Http;

public class SslProvider : ISslProvider
{
    public KeyPair GenerateKeyPair() => new(RSA.Create(2048));

    public string CreateCertificate(KeyPair keyPair, string signedCertificate)
    {
        using var certificate = X509Certificate2.CreateFromPem(signedCertificate);
        using var withKey = certificate.CopyWithPrivateKey(keyPair.Key);
        return Convert.ToBase64String(withKey.Export(X509ContentType.Pkcs12));
    }
}

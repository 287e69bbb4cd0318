using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Shared.Client.Tokens;

/// A client-authentication certificate in a PKCS#12 file, opened with its PIN while the PIN is cached.
public class SecureCertificate(string name, byte[] pkcs12)
{
    public string Name { get; } = name;
    public string? Pin { get; set; }

    public void RemoveCertificatePin() => Pin = null;

    /// The certificate with its key; throws CryptographicException when the PIN does not open it.
    public X509Certificate2 Open() => X509CertificateLoader.LoadPkcs12(pkcs12, Pin, X509KeyStorageFlags.EphemeralKeySet);

    /// True when the file opens without a PIN.
    public bool OpensWithoutPin()
    {
        try
        {
            using var certificate = X509CertificateLoader.LoadPkcs12(pkcs12, null, X509KeyStorageFlags.EphemeralKeySet);
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// Base64 RSA-SHA256 signature of the text with the certificate's key.
    public string Sign(string text)
    {
        using var certificate = Open();
        using var key = certificate.GetRSAPrivateKey() ?? throw new CryptographicException("The certificate has no RSA key.");
        return Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }
}

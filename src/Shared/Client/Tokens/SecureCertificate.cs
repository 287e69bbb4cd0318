using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Shared.Client.Tokens;

/// A client-authentication certificate in a PKCS#12 file, with the PIN that opens its key while it is cached.
public class SecureCertificate
{
    private readonly byte[] _pkcs12;

    public SecureCertificate(byte[] pkcs12, string? pin = null)
    {
        _pkcs12 = pkcs12;
        Pin = pin;
        Certificate = X509CertificateLoader.LoadPkcs12(pkcs12, pin, X509KeyStorageFlags.EphemeralKeySet);
    }

    public X509Certificate2 Certificate { get; }
    public string? Pin { get; set; }
    public string Thumbprint => Certificate.Thumbprint;

    public void RemoveCertificatePin() => Pin = null;

    /// Base64 RSA-SHA256 signature of the text with the certificate's key; throws CryptographicException on a wrong PIN.
    public string Sign(string text)
    {
        using var certificate = X509CertificateLoader.LoadPkcs12(_pkcs12, Pin, X509KeyStorageFlags.EphemeralKeySet);
        using var key = certificate.GetRSAPrivateKey() ?? throw new CryptographicException("The certificate has no RSA key.");
        return Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }
}

namespace Shared.Client.Http;

public interface ISslProvider
{
    KeyPair GenerateKeyPair();
    /// The signed certificate joined with the key pair's private key, as base64 PKCS#12.
    string CreateCertificate(KeyPair keyPair, string signedCertificate);
}

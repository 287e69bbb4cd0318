using System.Security.Cryptography;

namespace Shared.Client.Http;

/// An RSA key pair; PublicKey is PEM SubjectPublicKeyInfo.
public class KeyPair(RSA key)
{
    public RSA Key { get; } = key;
    public string PublicKey => Key.ExportSubjectPublicKeyInfoPem();
}

using System.Security.Cryptography;

namespace Shared.Cryptography;

public static class CertificateExtensions
{
    /// Lower-case hex SHA-256 of a certificate given as base64 DER or PEM.
    public static string GetSha256ThumbprintLower(this string certificate)
    {
        var base64 = string.Concat(certificate.Split('\n')
            .Select(line => line.Trim())
            .Where(line => !line.StartsWith("-----")));
        return Convert.ToHexStringLower(SHA256.HashData(Convert.FromBase64String(base64)));
    }
}

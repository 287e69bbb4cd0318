// Stand-in for the product's Controller and its Gateways, written from what the client's callers
// need; it is not a real product component. This file: the stand-in's own CA and the certificates it issues.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Collective;

internal sealed class CertificateAuthority : IDisposable
{
    private const string CaFile = "ca.pfx";
    private const string NextCaFile = "next-ca.pfx";

    private CertificateAuthority(X509Certificate2 ca, X509Certificate2? nextCa)
    {
        Ca = ca;
        NextCa = nextCa;
        ServerCertificate = IssueServerCertificate(ca);
    }

    /// The CA, with its private key.
    public X509Certificate2 Ca { get; }

    public X509Certificate2? NextCa { get; }

    /// For the TLS listener: SAN IP 127.0.0.1 and DNS localhost, issued by the CA, exportable private key.
    public X509Certificate2 ServerCertificate { get; }

    /// Loads the CA(s) from folder when present there, else creates them (and saves them when folder is set).
    public static CertificateAuthority Create(string? folder, bool withNextCa) =>
        new(LoadOrCreate(folder, CaFile, "CN=Collective stand-in CA"),
            withNextCa ? LoadOrCreate(folder, NextCaFile, "CN=Collective stand-in next CA") : null);

    /// A certificate for the given public key, subject = dn, valid for one day.
    public X509Certificate2 Issue(string dn, RSA publicKey)
    {
        var request = new CertificateRequest(new X500DistinguishedName(dn), publicKey, HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        AddLeafExtensions(request, Ca, "1.3.6.1.5.5.7.3.2"); // client authentication
        var now = DateTimeOffset.UtcNow;
        return request.Create(Ca, now.AddMinutes(-5), now.AddDays(1), RandomSerial());
    }

    /// The common names of a certificate (base64 DER) when it chains up to the CA; else null.
    public IReadOnlyList<string>? CommonNamesIfIssued(string? base64Der)
    {
        try
        {
            using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(base64Der ?? ""));
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(Ca);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            if (!chain.Build(certificate) || !chain.ChainElements[^1].Certificate.RawData.AsSpan().SequenceEqual(Ca.RawData))
            {
                return null;
            }

            return certificate.SubjectName.EnumerateRelativeDistinguishedNames()
                .Where(name => name.GetSingleElementType().Value == "2.5.4.3")
                .Select(name => name.GetSingleElementValue() ?? "")
                .ToList();
        }
        catch (Exception e) when (e is FormatException or CryptographicException or InvalidOperationException)
        {
            return null;
        }
    }

    /// True when signature (base64) is the RSA-SHA256 signature of the text (UTF-8) by the certificate's (base64 DER) key.
    public static bool IsSignedBy(string? base64Der, string text, string? signature)
    {
        try
        {
            using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(base64Der ?? ""));
            using var key = certificate.GetRSAPublicKey();
            return key is not null && key.VerifyData(Encoding.UTF8.GetBytes(text), Convert.FromBase64String(signature ?? ""),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        Ca.Dispose();
        NextCa?.Dispose();
        ServerCertificate.Dispose();
    }

    private static X509Certificate2 LoadOrCreate(string? folder, string file, string name)
    {
        var path = folder is null ? null : Path.Combine(folder, file);
        if (path is not null && File.Exists(path))
        {
            return X509CertificateLoader.LoadPkcs12FromFile(path, null, X509KeyStorageFlags.Exportable);
        }

        using var key = RSA.Create(2048);
        var request = new CertificateRequest(name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        using var created = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(10));
        var pkcs12 = created.Export(X509ContentType.Pkcs12);
        if (path is not null)
        {
            Directory.CreateDirectory(folder!);
            File.WriteAllBytes(path, pkcs12);
        }

        return X509CertificateLoader.LoadPkcs12(pkcs12, null, X509KeyStorageFlags.Exportable);
    }

    private static X509Certificate2 IssueServerCertificate(X509Certificate2 ca)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        AddLeafExtensions(request, ca, "1.3.6.1.5.5.7.3.1"); // server authentication
        var now = DateTimeOffset.UtcNow;
        using var issued = request.Create(ca, now.AddMinutes(-5), now.AddYears(1), RandomSerial());
        using var withKey = issued.CopyWithPrivateKey(key);
        // Kestrel on Linux wants a certificate whose private key came from a PKCS#12 import.
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null,
            X509KeyStorageFlags.Exportable);
    }

    private static void AddLeafExtensions(CertificateRequest request, X509Certificate2 ca, string usageOid)
    {
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid(usageOid)], false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
    }

    private static byte[] RandomSerial()
    {
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F; // positive
        return serial;
    }
}

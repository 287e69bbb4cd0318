namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Only the public key is sent; the matching private key stays with the caller.
/// </summary>
public interface IVpnCertificateFetcher
{
    /// The certificate the Controller issues for the public key, or null.
    string SignVpnCertificate(string rsaPublicKey);
}

/*
 * Supplies the client's CA and VPN certificates, taking them from secure storage when present and
 * otherwise fetching them from the controller, and raises an event whenever either certificate
 * property is assigned. RetrieveCaCertificate and RetrieveVpnCertificate are the main entry
 * points. The VPN path needs the token provider's claims token to be set: it generates a key pair
 * through the SSL provider, has the controller sign the public key and stores the assembled
 * certificate. CertificationForceUpdate lets callers force a fresh VPN certificate even when one
 * is stored, and it is reset after a successful signing.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Http;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Provider;

public class CertificateProvider : ICertificateProvider
{
    private ISecureStorage secureStorage;
    private ITokenProvider tokenProvider;
    private ISslProvider sslProvider;

    public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider, ISslProvider sslProvider)
    {
        this.secureStorage = secureStorage;
        this.tokenProvider = tokenProvider;
        this.sslProvider = sslProvider;
    }

    private string _caCertificate;
    public event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
    public event CaCertificateInfoUpdated OnCaCertificateUpdated;
    /// <summary>
    /// Every assignment raises OnCaCertificateUpdated, including one that stores the same value or
    /// null.
    /// </summary>
    public string CaCertificate
    {
        get => _caCertificate;
        set
        {
            _caCertificate = value;
            OnCaCertificateUpdated?.Invoke();
        }
    }
    public CertificationForceUpdate CertificationForceUpdate { get; set; }
    private string _vpnCertificate;
    /// <summary>
    /// Only this class assigns it, and each assignment raises OnVpnCertificateUpdated, including
    /// CleanLoginTokens setting it to null.
    /// </summary>
    public string VpnCertificate
    {
        get => _vpnCertificate;
        private set
        {
            _vpnCertificate = value;
            OnVpnCertificateUpdated?.Invoke();
        }
    }

    /// <summary>
    /// Convenience overload that supplies a default SslProvider for key generation and certificate
    /// assembly.
    /// </summary>
    public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider) : this(secureStorage, tokenProvider, new SslProvider())
    { }

    /// <summary>
    /// Returns null when the certificate came from storage and the fetched certificate otherwise,
    /// so a non-null result tells the caller the CA certificate is newly fetched. With
    /// throwIfNotStoredInSystem set, a missing stored certificate ends in
    /// CertificateInvalidException instead of a controller request.
    /// </summary>
    public string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage, bool throwIfNotStoredInSystem)
    {
        var storedCaCert = storage.FetchCaCertificate(controllerUrl.Url.Host, throwIfNotStoredInSystem);
        if (!string.IsNullOrEmpty(storedCaCert))
        {
            Log.Info($"CA certificate found in the storage for '{controllerUrl.Url.Host}'.");
            CaCertificate = storedCaCert;
            return null;
        }
        if (throwIfNotStoredInSystem)
        {
            Log.Warn($"No CA certificate found in storage. Since Protection Profiles mode is enabled, aborting connection.");
            throw new CertificateInvalidException(addExceptionToLog: false);
        }
        Log.Info("No CA certificate found in storage. Retrieving from controller.");
        CaCertificate = fetcher.GetCaCertificate(controllerUrl);
        return CaCertificate;
    }

    /// <summary>
    /// An HTTP not-found answer means no next CA certificate exists, so that case is logged and
    /// swallowed, while other failures reach the caller. A received certificate is stored under the
    /// controller host in the secure storage given to the constructor.
    /// </summary>
    public void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher)
    {
        try
        {
            Log.Info("Checking next CA certificate.");
            var nextCaCert = fetcher.GetNextCaCertificate();
            Log.Info("Received a next CA certificate. Storing it.");
            secureStorage.StoreNextCaCertificate(controllerUrl.Url.Host, nextCaCert);
        }
        catch (HttpNotFoundException)
        {
            Log.Info("No next CA certificate in the system.");
        }
    }

    public void CleanLoginTokens()
    {
        VpnCertificate = null;
    }

    public SpaConfig GetSpa(EntitlementToken entitlementToken)
    {
        SpaConfig ret = new();
        // Without a SPA key the returned config keeps its defaults. The name falls back to the
        // site id when no key name is given.
        if (entitlementToken.SiteInfo.SpaKey != null)
        {
            ret.Name = entitlementToken.SiteInfo.SpaKeyName ?? entitlementToken.SiteInfo.Id;
            ret.Key = entitlementToken.SiteInfo.SpaKey;
        }
        return ret;
    }

    /// <summary>
    /// Returns true when a stored certificate is reused or a new one is signed. It returns false
    /// when signing fails, and then VpnCertificate falls back to whatever storage returned,
    /// possibly null or empty. The stored certificate is read from the storage argument, but a new
    /// one is written to the constructor's secure storage under storageName.
    /// </summary>
    public bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName)
    {
        var distinguishedName = tokenProvider.ClaimsToken.Info.DistinguishedName;
        var storedVpnCertificate = storage.FetchClientCertificate(storageName);
        // A stored certificate is bypassed only when CertificationForceUpdate equals VpnCert.
        if (!string.IsNullOrEmpty(storedVpnCertificate) && CertificationForceUpdate != CertificationForceUpdate.VpnCert)
        {
            VpnCertificate = storedVpnCertificate;
            Log.Info($"VPN certificate found in secure storage for '{distinguishedName}'.");
            return true;
        }
        Log.Info(VpnCertificate != null ? $"VPN certificate needs to be updated for '{distinguishedName}'. Generating a new key pair." : $"No VPN certificate found in secure storage for '{distinguishedName}'. Generating a new key pair.");

        var clientKeyPair = sslProvider.GenerateKeyPair();
        Log.Info("A new key pair for VPN certificate was generated. Asking controller to create a certificate out of it.");

        if (!SignVpnCertificate(clientKeyPair.PublicKey, out var signedCert, fetcher))
        {
            Log.Error($"VPN certificate signing for '{distinguishedName}' has failed.");
            VpnCertificate = storedVpnCertificate;
            return false;
        }

        Log.Info($"New VPN certificate for '{distinguishedName}' is retrieved from controller.");
        Log.Debug(signedCert);
        // Clearing the force flag here means the next call reuses the certificate stored below.
        CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
        Log.Info($"VPN certificate retrieved for {distinguishedName}.");
        VpnCertificate = sslProvider.CreateCertificate(clientKeyPair, signedCert);
        secureStorage.StoreClientCertificate(storageName, VpnCertificate);

        return true;
    }

    /// <summary>
    /// A null answer from the fetcher counts as a signing failure.
    /// </summary>
    private static bool SignVpnCertificate(string rsaPublicKey, out string vpnCertificate, IVpnCertificateFetcher fetcher)
    {
        vpnCertificate = fetcher.SignVpnCertificate(rsaPublicKey);
        return vpnCertificate != null;
    }

    public void RemoveClientCertificate(ControllerUrl controllerUrl)
    {
        // Without a claims token there is no distinguished name to build the storage name from, so
        // nothing is removed.
        if (tokenProvider.ClaimsToken == null)
        {
            return;
        }
        var storageName = ControllerCertificate.CreateCertificateStorageName(controllerUrl, tokenProvider.ClaimsToken.Info.DistinguishedName);

        secureStorage.RemoveClientCertificate(storageName);
    }
}

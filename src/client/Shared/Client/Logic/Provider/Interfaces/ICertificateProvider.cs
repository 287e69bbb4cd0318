/*
 * Gets certificates through a fetcher that each call passes in rather than one the provider holds,
 * and hands a secure storage to the CA and VPN retrievals; two argument-less events announce
 * updates of each certificate.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

/// The Controller's CA certificate and the client's VPN certificate.
public interface ICertificateProvider
{
    string CaCertificate { get; set; }
    string VpnCertificate { get; }
    CertificationForceUpdate CertificationForceUpdate { get; set; }
    event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
    event CaCertificateInfoUpdated OnCaCertificateUpdated;
    /// <summary>
    /// Unlike RetrieveNextCaCertificate, this returns the certificate string it retrieved.
    /// </summary>
    string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage, bool throwIfNotStoredInSystem);
    void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher);
    bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName);
    void RemoveClientCertificate(ControllerUrl controllerUrl);
    void CleanLoginTokens();
    SpaConfig GetSpa(EntitlementToken entitlementToken);
}

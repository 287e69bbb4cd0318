/*
 * Contract for configuring and clearing the controller URL, authentication certificate,
 * credentials and CA certificates. Two members have defaults: the setter of
 * UseLocalComputerCertificateStore discards its value, and GetLocalComputerCertificates returns a
 * new empty list on each call, so an implementation without its own versions reports no local
 * computer certificates.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces
{
    public interface IConfiguratorManager
    {
        void ReloadConfiguration();
        Uri ControllerUrl { get; set; }
        string? PreferredAuthenticationCertificateName { get; set; }
        bool UseLocalComputerCertificateStore
        {
            set
            {
            }
        }

        void RemoveControllerUrl();
        void RemoveProfilesControlledByAdminCollectives();
        void RemoveCredentials();
        void RemoveCaCert(string hostname);
        void RemoveAuthenticationCertificateName();
        void StoreCredentials(Credentials credentials);
        string? StoreAuthenticationCert(string authenticationCertificatePath, string? authenticationCertificatePassword);

        Credentials? GetCredentials();
        SecureCertificate? GetAuthenticationCert();

        List<SecureCertificate> GetLocalComputerCertificates()
        {
            return new List<SecureCertificate>();
        }
    }
}

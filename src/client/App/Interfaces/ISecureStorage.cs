/*
 * Contract for persisted secrets and profile data. Credentials, profiles and OIDC refresh tokens
 * are keyed by profile id, current and next CA certificates by hostname, and client certificates
 * by distinguished name, with profile configurations and onboarding cookies alongside them.
 * Certificates are passed as base64 strings. OnReload is an event that implementers raise.
 */
using System;
using System.Collections.Generic;
using Shared.TransferObjects.Beans;

namespace Shared.Client.App.Interfaces
{
    public interface ISecureStorage
    {
        void StoreCredentials(Tokens.Credentials credentials, string profileId);
        Tokens.Credentials? FetchCredentials(string profileId);
        void RemoveCredentials(string profileId);
        void StoreCaCertificate(string hostname, string base64EncodedCaCertificate);
        string? FetchCaCertificate(string hostname, bool useSystemStore);
        void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate);
        string? FetchNextCaCertificate(string hostname);
        void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix);
        void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12);
        string? FetchClientCertificate(string distinguishedName);
        void RemoveClientCertificate(string distinguishedName);
        List<string> FetchProfileIds();
        void StoreProfile(string id, string data);
        string? LoadProfile(string id);
        void RemoveProfile(string id);
        void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data);
        IEnumerable<(string, string)> GetAndDeleteProfileConfigurations();
        event Action OnReload;
        void Wipe();

        bool HasCredentials(string profileId)
        {
            // Default implementation: a profile has credentials only when the fetch returns a
            // non-null value and IsNullOrEmpty on that value is false.
            var credentials = FetchCredentials(profileId);
            return credentials != null && !credentials.IsNullOrEmpty();
        }

        bool HasCertificatePinDialogue => false;
        void StoreOidcRefreshToken(string id, string data);
        string? FetchOidcRefreshToken(string id);
        void RemoveOidcRefreshToken(string id);
        void StoreOnBoardingCookie(string key, string value);
        string? FetchOnBoardingCookie(string key);
        /// <summary>
        /// The default does nothing, so an implementation that does not override it ignores any
        /// blob passed in.
        /// </summary>
        void SaveFromBlob(string blob)
        {
        }
    }
}

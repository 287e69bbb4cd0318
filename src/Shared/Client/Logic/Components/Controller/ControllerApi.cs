/*
 * Wraps a ControllerCoreApi and ties its controller calls to secure storage, the certificate
 * provider, the token provider, the device claims handler and profile setup. Authentication
 * results, from claims token retrieval or on-boarding OTP, flow through HandlePostAuthentication.
 * That step stores any new on-boarding cookie and the authentication data, then starts a device
 * claims update whose claim lists are kept for later scheduled updates. Entitlement, VPN
 * certificate, OTP and password calls read the current claims token from the token provider, and
 * several of them write a new token back. The on-boarding calls retry once after a CA certificate
 * rejection, when MigrateNextCaCertificate can switch the connection and stored data over to the
 * next CA certificate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Ssl;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;
using Shared.Web;
using PushOtp = Shared.Client.Logic.Components.UserAction.Types.Otp.PushOtp;
using Task = System.Threading.Tasks.Task;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Implements the remedy-action and certificate-fetcher interfaces, and passes itself to the
    /// certificate provider as the fetcher when a VPN certificate is retrieved.
    /// </summary>
    public class ControllerApi : IRemedyActionHandler, IVpnCertificateFetcher, ICaCertificateFetcher
    {
        /// <summary>
        /// Created in the constructor and owned by this instance; CleanUp, ResetConnection and the
        /// initialize methods only forward to it.
        /// </summary>
        private readonly ControllerCoreApi _coreApi;
        private readonly ISecureStorage _secureStorage;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly IDeviceClaimsHandler _deviceClaimsHandler;
        private readonly Setup.Setup _setup;

        /// <summary>
        /// Both lists stay null until the first post-authentication, and RunDeviceClaimsUpdate is
        /// the only method that sets them, so a scheduled update run earlier passes nulls to the
        /// handler.
        /// </summary>
        private List<OnDemandClaimContract> _onDemandClaims;
        private List<DeviceScriptChecksumContract> _deviceScriptChecksums;

        public bool IsInitialized => _coreApi.IsInitialized;

        /// <summary>
        /// Raised only from UpdateEntitlementTokens, when authorization returns no entitlement
        /// tokens but carries profile settings that are both admin-controlled and forced.
        /// </summary>
        public event Action<ProfileSettingsContract> OnForceProfileSettings;

        public ControllerApi(
            ISecureStorage secureStorage,
            ISystemInformationProvider systemInformationProvider,
            ICertificateProvider certificateProvider,
            ITokenProvider tokenProvider,
            Setup.Setup setup,
            IDeviceClaimsHandler deviceClaimsHandler,
            OverrideSrcIpProvider overrideSrcIpProvider,
            int connectionTimeout)
        {
            // The connection settings (source IP override and timeout) are handed to the core API,
            // which holds them for its own connections.
            _coreApi = new ControllerCoreApi(overrideSrcIpProvider, connectionTimeout);
            _certificateProvider = certificateProvider;
            _tokenProvider = tokenProvider;
            _deviceClaimsHandler = deviceClaimsHandler;
            _secureStorage = secureStorage;
            _systemInformationProvider = systemInformationProvider;
            _setup = setup;
        }

        /// <summary>
        /// Clears the core API state first and then the device claims handler.
        /// </summary>
        public void CleanUp()
        {
            _coreApi.CleanUp();
            _deviceClaimsHandler.CleanUp();
        }

        public void ResetConnection()
        {
            _coreApi.ResetConnection();
        }

        public void Initialize(ControllerUrl controllerUrl, string caCertificate)
        {
            // Takes an explicit CA certificate. MigrateNextCaCertificate also calls the core API's
            // Initialize to switch to a new CA certificate.
            _coreApi.Initialize(controllerUrl, caCertificate);
        }

        public void Reinitialize(ControllerUrl controllerUrl, int apiVersion)
        {
            // Unlike Initialize, this reuses the CA certificate currently held by the certificate
            // provider and only changes the URL and API version.
            _coreApi.ReinitializeFetcher(controllerUrl, apiVersion, _certificateProvider.CaCertificate);
        }

        public ProviderNameObject FetchIdentityProviderByName(string name)
        {
            return _coreApi.GetIdentityProviderByName(name);
        }

        public ProviderNameObject FetchIdentityProviderById(Guid id)
        {
            return _coreApi.GetIdentityProviderById(id);
        }

        /// <summary>
        /// Records the claim lists before starting the update, so StartScheduledDeviceClaimUpdate
        /// can repeat the same update later without a new authentication.
        /// </summary>
        private void RunDeviceClaimsUpdate(List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums,
            Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            _onDemandClaims = onDemandClaims;
            _deviceScriptChecksums = deviceScriptChecksums;

            _deviceClaimsHandler.StartDeviceClaimsUpdate(onDemandClaims, deviceScriptChecksums, downloadFunction);
        }

        public void StartScheduledDeviceClaimUpdate()
        {
            Log.Debug("Starting a scheduled device claim update");

            // The lambda reads _tokenProvider.ClaimsToken when the handler calls it, so downloads
            // use whatever claims token is current at that moment. The post-authentication path
            // instead captures the token from its own response.
            _deviceClaimsHandler.StartDeviceClaimsUpdate(_onDemandClaims, _deviceScriptChecksums,
                scriptsToDownload => _coreApi.DownloadScripts(_tokenProvider.ClaimsToken, scriptsToDownload));
        }

        /// <summary>
        /// Authenticates against the controller with the identity provider, sending a stored
        /// on-boarding cookie when one exists for this CA certificate, provider and device. The
        /// result then goes through HandlePostAuthentication before the provider's token is
        /// discarded.
        /// </summary>
        public PostAuthenticationResponse UpdateClaimsToken(IdentityProvider provider)
        {
            Log.Info("Retrieving claims token.");

            var caCertificate = _certificateProvider.CaCertificate;
            // The key can be null. In that case no cookie is looked up, and
            // HandlePostAuthentication derives a key from the username in the returned claims
            // token instead.
            var onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(caCertificate, provider,
                _systemInformationProvider.DeviceInfo);
            string onBoardingCookie = null;

            if (onBoardingKey != null)
            {
                Log.Info($"Fetching on-boarding cookie for '{onBoardingKey}' from secure storage.");
                onBoardingCookie = _secureStorage.FetchOnBoardingCookie(onBoardingKey);

                // An empty stored cookie is turned into null, so the core API gets either a real
                // cookie or nothing.
                if (string.IsNullOrEmpty(onBoardingCookie))
                {
                    Log.Info("No on-boarding cookie found.");
                    onBoardingCookie = null;
                }
                else
                {
                    Log.Info($"On-boarding cookie available for '{onBoardingKey}'.");
                }
            }

            var authenticationData = _coreApi.GetClaimsToken(provider, _systemInformationProvider.DeviceInfo,
                _tokenProvider.ClaimsToken, onBoardingCookie);

            var postAuthenticationResponse = HandlePostAuthentication(authenticationData, onBoardingKey);
            // Called only after HandlePostAuthentication has returned. An exception thrown there
            // leaves the provider's token in place.
            provider.DiscardToken(false);

            return postAuthenticationResponse;
        }

        /// <summary>
        /// Exchanges the claims token and the device claims token for entitlement tokens.
        /// Authorization data is stored on the token provider only when at least one entitlement
        /// token arrives. A claims token in the response replaces the current one in either case.
        /// </summary>
        public AuthorizationData UpdateEntitlementTokens()
        {
            Log.Info("Retrieving entitlement tokens.");

            var authorizationData =
                _coreApi.Authorize(_tokenProvider.ClaimsToken, _deviceClaimsHandler.DeviceClaimsToken);

            if (authorizationData.Tokens.Count > 0)
            {
                Log.Info($"{authorizationData.Tokens.Count} new entitlement token(s) retrieved.");

                // Log a union of all the received policies, mixing different sites is unusual for most use cases
                var policies = new SortedSet<string>();
                // The SortedSet removes duplicates and sorts policy names across sites. For
                // example, site A with p1, p2 and site B with p2, p3 log as "p1, p2, p3".
                foreach (var sitesEntitlements in authorizationData.SiteEntitlements)
                {
                    Log.Info(sitesEntitlements.ToEntitlementLogString());

                    policies.UnionWith(sitesEntitlements.Entitlements.SelectMany(entitlement => 
                        entitlement.PolicyNames).ToHashSet());
                }

                Log.Info($"Policies: {string.Join(", ", policies)}");

                var ringfenceRules = authorizationData.RingfenceRules;
                if (ringfenceRules != null && ringfenceRules.Count > 0)
                {
                    Log.Info($"{ringfenceRules.Count} Ringfence Rules are received.");
                }

                var pacUrl = authorizationData.ProxyAutoConfigUrl;
                if (!string.IsNullOrEmpty(pacUrl))
                {
                    // The persist flag only chooses the wording of the log line; the flag itself
                    // travels inside the stored authorization data.
                    var persist = authorizationData.ProxyAutoConfigPersist ? "" : "not";
                    Log.Info($"Proxy Auto Config '{pacUrl}' is received. It will {persist} persist.");
                }

                var dnsSuffix = authorizationData.TrustedNetworkCheckDnsSuffix;
                if (!string.IsNullOrEmpty(dnsSuffix))
                {
                    Log.Info($"Trusted Network Check for DNS Suffix '{dnsSuffix}' is received.");
                }

                if (authorizationData.ClientSettings != null)
                {
                    Log.Info($"Client settings received: {authorizationData.ClientSettings}");
                }

                if (authorizationData.ProfileSettings != null)
                {
                    Log.Info($"Profile configuration received: {authorizationData.ProfileSettings}");
                }

                if (!string.IsNullOrEmpty(authorizationData.HelpUrl))
                {
                    Log.Info($"Custom help URL received: {authorizationData.HelpUrl}");
                }

                _tokenProvider.AuthorizationData = authorizationData;
            }
            else
            {
                // The property pattern matches only non-null settings with both ControlledByAdmin
                // and Force set. The settings then go to subscribers through the event, because
                // the authorization data is not stored in this branch.
                if (authorizationData.ProfileSettings is {ControlledByAdmin : true, Force : true})
                {
                    Log.Info("Received profile configuration with authorization failure, " +
                                               $"usually triggered by a Stop Policy: {authorizationData.ProfileSettings}");
                    OnForceProfileSettings?.Invoke(authorizationData.ProfileSettings);
                }
            }

            // Runs whether or not entitlement tokens arrived, so a refreshed claims token is kept
            // even when authorization yields nothing.
            if (authorizationData.ClaimsToken != null)
            {
                _tokenProvider.ClaimsToken = authorizationData.ClaimsToken;
            }

            return authorizationData;
        }

        public bool UpdateVpnCertificate()
        {
            Log.Info("Retrieving VPN certificate.");

            // A missing claims token, info or distinguished name yields null here. That marks the
            // claims token expired and returns false without any controller call.
            var username = _tokenProvider.ClaimsToken?.Info.DistinguishedName;
            if (string.IsNullOrEmpty(username))
            {
                _tokenProvider.ClaimsTokenValidity = TokenValidity.Expired;
                return false;
            }

            if (!RetrieveVpnCertificate())
            {
                Log.Warn("RetrieveVpnCertificate failed");
                return false;
            }

            return true;
        }

        private bool RetrieveVpnCertificate()
        {
            // Only called after UpdateVpnCertificate has confirmed that the claims token and its
            // distinguished name are present.
            var username = _tokenProvider.ClaimsToken.Info.DistinguishedName;
            // The storage name combines the controller URL and the username, so each controller
            // and user pair has its own certificate entry.
            var certificateKey = ControllerCertificate.CreateCertificateStorageName(_coreApi.ControllerUrl, username);

            // Passes this instance as the fetcher, so the provider can reach SignVpnCertificate
            // and the CA certificate methods below.
            return _certificateProvider.RetrieveVpnCertificate(this, _secureStorage, certificateKey);
        }

        private PostAuthenticationResponse HandlePostAuthentication(AuthenticationData authenticationData, string onBoardingKey)
        {
            // Only fills a null key. The fallback uses the username from the new claims token
            // rather than the identity provider.
            onBoardingKey ??= ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate,
                authenticationData.ClaimsToken.Info.Username, _systemInformationProvider.DeviceInfo);
            var postAuthenticationResponse = new PostAuthenticationResponse();

            // A cookie is stored only when the controller sent one and a key exists; otherwise any
            // previously stored cookie is left as it is.
            if (authenticationData.OnBoardingCookie != null && onBoardingKey != null)
            {
                Log.Info("A new on-boarding cookie received, storing");
                _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationData.OnBoardingCookie);
            }

            if (authenticationData.PasswordWarning != null)
            {
                Log.Info("Password expiration warning received.");
                postAuthenticationResponse.PasswordWarning = authenticationData.PasswordWarning;
            }

            Log.Info($"Authentication succeeded. Claims Token: [{authenticationData.ClaimsToken.Info}]," +
                     $" On-demand Claims: [{authenticationData.OnDemandClaims.ToArrayString()}]," +
                     $" Device Scripts: [{authenticationData.DeviceScriptChecksums.ToArrayString()}]");

            // Stored before the device claims update starts, so the token provider already holds
            // the new authentication when claims begin updating.
            _tokenProvider.AuthenticationData = authenticationData;

            // This download lambda captures the claims token from this authentication response
            // rather than reading the token provider later.
            RunDeviceClaimsUpdate(authenticationData.OnDemandClaims,
                authenticationData.DeviceScriptChecksums,
                scriptsToDownload => _coreApi.DownloadScripts(authenticationData.ClaimsToken,
                    scriptsToDownload));

            return postAuthenticationResponse;
        }

        public ClaimsToken RefreshClaimsToken()
        {
            return _coreApi.RefreshClaimsToken(_tokenProvider.ClaimsToken);
        }

        /// <summary>
        /// Switches to the next CA certificate stored for the controller's host after the current
        /// one was rejected. The connection is reinitialized, profile fingerprints and on-boarding
        /// storage are migrated, and a VPN certificate update is forced. A false result tells the
        /// on-boarding callers to rethrow the original error.
        /// </summary>
        public bool MigrateNextCaCertificate()
        {
            var url = _coreApi.ControllerUrl;

            Log.Info($"SSL certificate of controller '{url.Url.Host}' was not accepted. " +
                     "Trying the next CA certificate stored in the system.");

            var nextCaCertificate = _secureStorage.FetchNextCaCertificate(url.Url.Host);

            if (string.IsNullOrEmpty(nextCaCertificate))
            {
                // With no next certificate, any pending forced certificate update is reset to
                // NoUpdate before reporting failure.
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.NoUpdate;
                Log.Info("No next CA certificate found.");
                return false;
            }

            // the next CA fetcher is used to migrate from one fetcher to another
            _coreApi.Initialize(url, nextCaCertificate);

            Log.Info("Next CA certificate is in use. Migrating storage.");

            // This and the previous prefix below must read _certificateProvider.CaCertificate
            // before it is overwritten further down; otherwise the old and new values would be the
            // same and nothing would migrate.
            MigrateProfilesCaFingerprints(nextCaCertificate);

            var previousOnBoardingPrefix = ControllerOnBoarding.GetOnBoardingPrefix(_certificateProvider.CaCertificate);
            var nextOnBoardingPrefix = ControllerOnBoarding.GetOnBoardingPrefix(nextCaCertificate);
            _secureStorage.MigrateNextCaCertificate(url.Url.Host, previousOnBoardingPrefix, nextOnBoardingPrefix);

            // The new CA certificate is only stored after migration, and the VpnCert flag then
            // forces a fresh VPN certificate under it.
            _certificateProvider.CaCertificate = nextCaCertificate;
            _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            return true;
        }

        /// <summary>
        /// Requests an OTP seed for the given provider id, sending a password only when the
        /// identity provider is a CredentialProvider. A null seed, IO failure or HTTP rejection is
        /// logged and reported as false, and otpSeed stays null; other exceptions propagate.
        /// </summary>
        public bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId,
            out IOtpSeed otpSeed)
        {
            Log.Info($"Initializing OTP seed for {providerId}");
            otpSeed = null;

            try
            {
                otpSeed = _coreApi.InitializeOtpSeed(_tokenProvider.ClaimsToken, providerId,
                    (identityProvider as CredentialProvider)?.Credentials.Password);
                if (otpSeed != null)
                {
                    return true;
                }
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during OTP seed initialization has failed. Reason: {e.Message}");
            }
            catch (HttpException e)
            {
                Log.Error("Request to controller during OTP initialization has been rejected." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
            }

            return false;
        }

        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider)
        {
            Log.Info("Initializing on-boarding OTP seed.");

            try
            {
                // The inner try retries once after a CA migration. Exceptions from that retry, or
                // the rethrown original, are not caught by the inner handler again and fall to the
                // outer handlers.
                try
                {
                    return _coreApi.InitializeOnBoardingOtpSeed(provider, _systemInformationProvider.DeviceInfo);
                }
                catch (CertificateInvalidException e)
                {
                    // Retries only when the rejected certificate is a CA certificate and a next CA
                    // certificate could be migrated to; otherwise the original exception is
                    // rethrown unchanged.
                    if (!e.CA || !MigrateNextCaCertificate())
                    {
                        throw;
                    }

                    return _coreApi.InitializeOnBoardingOtpSeed(provider, _systemInformationProvider.DeviceInfo);
                }
            }
            catch (IOException e)
            {
                Log.Error(
                    $"Connection to controller during on-boarding OTP seed initialization has failed. Reason: {e.Message}");
                // Connection failures show their own message to the user, while HTTP rejections
                // are reduced to a generic internal error.
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                Log.Error("Request to controller during on-boarding OTP initialization has been rejected. " +
                          $"Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(Resources.DisplayMessages.InternalError);
            }
        }

        /// <summary>
        /// Sends the on-boarding OTP, with one retry after a CA migration, and turns a successful
        /// response into a post-authentication result. The result is null when the user canceled
        /// meanwhile. Failures become ErrorMessageException, OnBoardingLoginException or
        /// RadiusReinitializeException, except HttpPreconditionFailedException, which propagates as
        /// it is.
        /// </summary>
        public PostAuthenticationResponse ValidateOnBoardingOtp(IdentityProvider identityProvider, IOtpSeed seed,
            string otp,
            Func<bool> isCanceled)
        {
            Log.Info("Sending on-boarding OTP to controller.");

            try
            {
                // For a push seed that asks for the password, the user's password replaces the
                // entered OTP, but only with a credential-based identity provider.
                if (seed is PushOtp pushOtp && pushOtp.SendPassword &&
                    identityProvider is CredentialProvider credentialProvider)
                {
                    otp = credentialProvider.Credentials.Password;
                }

                // State is non-null only for RADIUS challenge seeds, and the timeout falls back to
                // 0 for seeds without one.
                var state = (seed as RadiusChallenge)?.State;
                AuthenticationData authenticationData;
                
                try
                {
                    authenticationData = _coreApi.OnBoardWithOtp(identityProvider, _tokenProvider.ClaimsToken,
                        _systemInformationProvider.DeviceInfo,
                        otp, state, (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                }
                catch (CertificateInvalidException e)
                {
                    if (!e.CA || !MigrateNextCaCertificate())
                    {
                        throw;
                    }

                    authenticationData = _coreApi.OnBoardWithOtp(identityProvider, _tokenProvider.ClaimsToken,
                        _systemInformationProvider.DeviceInfo,
                        otp, state, (seed as OtpSeedWithTimeout)?.Timeout ?? 0);
                }

                // Computed after any CA migration above, so the key uses the CA certificate now in
                // effect.
                var onBoardingKey = ControllerOnBoarding.DistinguishedOnBoardingCookieKey(_certificateProvider.CaCertificate,
                    identityProvider, _systemInformationProvider.DeviceInfo);

                // If the user canceled, only the cookie is stored and null is returned. When the
                // key is null, cancellation is ignored and the full post-authentication runs.
                if (isCanceled.Invoke() && onBoardingKey != null)
                {
                    Log.Info("On-boarding with OTP succeeded but the user had canceled the OTP. Discarding the authentication response" +
                             " but storing the on-boarding cookie.");
                    _secureStorage.StoreOnBoardingCookie(onBoardingKey, authenticationData.OnBoardingCookie);
                    return null;
                }

                Log.Info("Successfully on-boarded with OTP.");

                var postAuthenticationResponse = HandlePostAuthentication(authenticationData, onBoardingKey);
                identityProvider.DiscardToken(false);

                return postAuthenticationResponse;
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during on-boarding OTP authentication has failed. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e) when (e is not HttpPreconditionFailedException)
            {
                var errorMessage = (string)null;
                // Only a 401 body is parsed. A failure type of "Login" means the initial
                // authentication expired, so the token is discarded and a dedicated exception
                // tells the caller to log in again.
                if (e.StatusCode == 401)
                {
                    var errorContract = e.Body.ToObject<AuthenticationErrorContract>();
                    if (errorContract.FailureType == "Login")
                    {
                        Log.Info("On-boarding OTP authentication has failed because the initial " +
                                 "authentication has expired.");
                        identityProvider.DiscardToken(false);
                        throw new OnBoardingLoginException();
                    }

                    errorMessage = errorContract.Message;
                }

                var state = (seed as RadiusChallenge)?.State;
                var isRadiusRequest = !string.IsNullOrEmpty(state);

                // The pattern reads as status is 401 or 500. For RADIUS challenges either status
                // throws RadiusReinitializeException with the controller's message, when a 401
                // body supplied one.
                if (isRadiusRequest && e.StatusCode is 401 or 500)
                {
                    throw new RadiusReinitializeException(e, errorMessage);
                }

                Log.Warn("Request to controller during on-boarding OTP authentication has been rejected." +
                         $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                var invalidInputCode = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);
                // The displayed message depends on the seed kind (push, FIDO2 or other) and on
                // whether the status counts as invalid input.
                var errorMessageType =
                    ControllerOtp.GetOtpErrorMessage(seed is PushOtp, seed is FIDO2Otp, invalidInputCode);
                throw new ErrorMessageException(errorMessageType, errorMessage);
            }
            catch (ArgumentException e)
            {
                // Argument and JSON format errors both end in the contact-administrator message;
                // only the argument error appends its text.
                throw new ErrorMessageException(Resources.DisplayMessages.PleaseContactYourAdministrator +
                                                $" ({e.Message})");
            }
            catch (FormatException e)
            {
                Log.Error($"JSON parsing error. {e}");
                throw new ErrorMessageException(Resources.DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// Exchanges an OTP for a new claims token for a remedy action and stores it unless the
        /// user canceled meanwhile. All failures surface as exceptions, mostly
        /// ErrorMessageException or RadiusReinitializeException.
        /// </summary>
        public void ValidateOtp(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled)
        {
            Log.Info($"Sending OTP pin to controller. {info}");

            if (!_coreApi.IsInitialized)
            {
                throw new ErrorMessageException(Resources.DisplayMessages.ControllerConnectionError);
            }

            // When the password is to be sent, a credential provider supplies it; any other
            // provider sends the literal "push" instead.
            if (info.SendPassword)
            {
                if (identityProvider is CredentialProvider credentialProvider)
                {
                    info.Otp = credentialProvider.Credentials.Password;
                }         
                else
                {
                    info.Otp = "push";
                }
            }

            try
            {
                var claimsToken = _coreApi.GetOtpAuthenticationClaimsToken(_tokenProvider.ClaimsToken, info);
                
                // Checked after the controller answered, so a canceled request still reached the
                // controller, but its token is dropped and the stored token is unchanged.
                if (isCanceled.Invoke())
                {
                    Log.Info("Successfully got a new claims token with OTP for " + 
                                             info.RemedyProperties.ClaimSuffix +
                                             " but the OTP was canceled by user, so discarding it.");
                    return;
                }

                if (claimsToken != null)
                {
                    Log.Info("Successfully got a new claims token with OTP for " +
                             info.RemedyProperties.ClaimSuffix + ".");
                    _tokenProvider.ClaimsToken = claimsToken;
                }
                else
                {
                    // A null token without an exception counts as an internal error.
                    throw new ErrorMessageException(Resources.DisplayMessages.InternalError);
                }
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during OTP authentication has failed. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (HttpException e)
            {
                var errorMessage = (string)null;
                if (e.StatusCode == 401)
                {
                    var errorContract = e.Body.ToObject<RestErrorContract>();
                    errorMessage = errorContract.Message;
                }

                // Here any non-null State counts as RADIUS, including an empty one, whereas the
                // on-boarding path also requires it to be non-empty.
                var isRadiusRequest = info.State != null;

                if (isRadiusRequest && e.StatusCode is 401 or 500)
                {
                    throw new RadiusReinitializeException(e, errorMessage);
                }

                Log.Error($"Request to controller during OTP authentication has been rejected. " +
                          $"Reason: (HTTP {e.StatusCode}) {e.Message}");
                var invalidInputCode = HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode);
                var errorMessageType = ControllerOtp.GetOtpErrorMessage(info.Push, info.FIDO2, invalidInputCode);
                throw new ErrorMessageException(errorMessageType, errorMessage);
            }
            catch (InvalidClaimsTokenException e)
            {
                Log.Warn($"Claims token update failed: {e.Message}");
                throw new ErrorMessageException(Resources.DisplayMessages.InvalidClaimsToken);
            }
        }

        /// <summary>
        /// Unlike ValidateOtp, this reports every handled failure through the out parameter and a
        /// false result instead of throwing. Exceptions of other types still propagate.
        /// </summary>
        public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
        {
            Log.Info($"Sending Password to controller. {info}]");

            errorMessage = null;

            if (!_coreApi.IsInitialized)
            {
                errorMessage = new ErrorMessage(Resources.DisplayMessages.ControllerConnectionError);
                return false;
            }

            try
            {
                var claimsToken = _coreApi.GetEnterPasswordClaimsToken(_tokenProvider.ClaimsToken, info);

                if (claimsToken != null)
                {
                    Log.Info("Successfully got a new claims token with Password for " +
                                             info.RemedyProperties.ClaimSuffix + ".");
                    _tokenProvider.ClaimsToken = claimsToken;
                    return true;
                }

                errorMessage = new ErrorMessage(Resources.DisplayMessages.InternalError);
            }
            catch (HttpException e)
            {
                Log.Error("Request to controller during Password authentication has been rejected. " +
                          $"Reason: (HTTP {e.StatusCode}) {e.Message}");

                var errorMessageType = Resources.DisplayMessages.InternalError;
                // Only invalid-input statuses get a specific message, chosen by which credential
                // was sent: a SAML token first, then signed data, otherwise the password. Other
                // statuses show an internal error.
                if (HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
                {
                    if (!string.IsNullOrEmpty(info.SamlToken))
                    {
                        errorMessageType = Resources.DisplayMessages.SamlFailed;
                    }
                    else if (info.SignedData != null)
                    {
                        errorMessageType = Resources.DisplayMessages.CertificateFailed;
                    }
                    else
                    {
                        errorMessageType = Resources.DisplayMessages.InvalidPassword;
                    }
                }

                errorMessage = new ErrorMessage(errorMessageType);
            }
            catch (IOException e)
            {
                Log.Error($"Connection to controller during Password authentication has failed. Reason: {e.Message}");
                errorMessage = new ErrorMessage(e.Message);
            }
            catch (InvalidClaimsTokenException e)
            {
                Log.Warn($"Claims token update failed: {e.Message}");
                errorMessage = new ErrorMessage(Resources.DisplayMessages.InvalidClaimsToken);
            }

            return false;
        }

        public void UploadLogs(string id, string hostname, string zipPath)
        {
            _coreApi.UploadLogs(_tokenProvider.ClaimsToken, zipPath, id, hostname);
            // Runs only after the upload returns, so a failed upload that throws leaves the
            // archive on disk.
            File.Delete(zipPath);
        }

        /// <summary>
        /// Hands the old and new SHA-256 thumbprints to setup so profiles pinned to the old CA move
        /// to the new one. Nothing happens when either certificate is null.
        /// </summary>
        private void MigrateProfilesCaFingerprints(string nextCaCertificate)
        {
            var nextFingerprint = nextCaCertificate?.GetSha256ThumbprintLower();
            var previousFingerprint = _certificateProvider.CaCertificate?.GetSha256ThumbprintLower();

            if (nextFingerprint == null || previousFingerprint == null)
            {
                return;
            }

            _setup.MigrateProfilesCaFingerprints(previousFingerprint, nextFingerprint);
        }

        public string SignVpnCertificate(string rsaPublicKey)
        {
            // Reached through IVpnCertificateFetcher by the certificate provider and signed under
            // the current claims token.
            return _coreApi.SignVpnCertificate(_tokenProvider.ClaimsToken, rsaPublicKey);
        }

        public string GetCaCertificate(ControllerUrl controllerUrl)
        {
            return _coreApi.GetCaCertificate(controllerUrl);
        }

        public string GetNextCaCertificate()
        {
            // Unlike GetCaCertificate, this needs the current claims token rather than a
            // controller URL.
            return _coreApi.GetNextCaCertificate(_tokenProvider.ClaimsToken);
        }
    }
}

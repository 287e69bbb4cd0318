/*
 * Runs the client's login against a controller. InitializeController comes first: it retrieves the
 * controller's CA certificate, checks a newly received one against the expected current or next
 * fingerprint, and resolves the identity provider. Login then requests a claims token, the
 * entitlement tokens and a VPN certificate, in that order. _controllerUrl and _identityProvider
 * are the shared state, and IsOperationValid guards each step with them. Failures become
 * ErrorMessageException or IOErrorMessageException with user-facing text. Login clears tokens on
 * each failure it catches, and CleanUp resets everything.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using Microsoft.VisualStudio.Threading;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller {
    public class ControllerLoginApi : IControllerLoginApi, IDisposable {
        #region Constructor

        /// <summary>
        /// Stores the collaborators. requireCaCertificateInSystemStorage is only passed on to
        /// RetrieveCaCertificate.
        /// </summary>
        public ControllerLoginApi(ControllerApi controllerApi, ICertificateProvider certificateProvider,
            Client.App.Interfaces.ISecureStorage secureStorage, ITokenProvider tokenProvider,
            bool requireCaCertificateInSystemStorage) {
            _controllerApi = controllerApi;
            _certificateProvider = certificateProvider;
            _secureStorage = secureStorage;
            _tokenProvider = tokenProvider;
            _requireCaCertificateInSystemStorage = requireCaCertificateInSystemStorage;
        }

        ControllerApi _controllerApi;
        /// <summary>
        /// Also supplies the stored CaCertificate that SetNewController falls back to when no new
        /// certificate is retrieved.
        /// </summary>
        ICertificateProvider _certificateProvider;
        Client.App.Interfaces.ISecureStorage _secureStorage;
        ITokenProvider _tokenProvider;
        bool _requireCaCertificateInSystemStorage;

        /// <summary>
        /// Drops the claims token and authorization data on the token provider, plus the
        /// certificate provider's login tokens. Login calls this on every failure it catches, so
        /// tokens from earlier steps of the same attempt are not kept.
        /// </summary>
        private void CleanLoginTokens() {
            _tokenProvider.ClaimsToken = null;
            _tokenProvider.AuthorizationData = null;
            _certificateProvider.CleanLoginTokens();
        }

        /// <summary>
        /// Throws InvalidOperationException when no controller URL is set. With checkAll it also
        /// requires an identity provider. Login uses the weaker check because it assigns the
        /// provider from loginData itself.
        /// </summary>
        private void IsOperationValid(bool checkAll = false) {
            if (_controllerUrl == null) {
                Log.Error("Login called without Controller URL.");
                throw new InvalidOperationException();
            }

            if (!checkAll) return;
            if (_identityProvider == null) {
                Log.Error("Login called without Identity Provider.");
                throw new InvalidOperationException();
            }
        }

        #endregion

        #region Initialization

        /// <summary>
        /// SetNewController assigns this before any network call, so it stays set even when
        /// initialization later throws.
        /// </summary>
        private ControllerUrl _controllerUrl;
        /// <summary>
        /// Set only after FetchIdentityProvider succeeds, or by Login from its loginData.
        /// </summary>
        private IdentityProvider _identityProvider;

        /// <summary>
        /// All three must hold. After CleanUp this returns false until InitializeController runs
        /// again.
        /// </summary>
        public bool IsControllerInitialized() {
            return _controllerUrl != null && _identityProvider != null && _controllerApi.IsInitialized;
        }

        /// <summary>
        /// Order matters: SetNewController must create the HTTP interface before the fingerprint
        /// check and before the provider lookup can use it. The fingerprint check runs only when a
        /// new certificate was retrieved. On success, newCertificateFingerprint reports which
        /// expected fingerprint matched, caFingerprint or nextCaFingerprint.
        /// </summary>
        public void InitializeController(ControllerUrl controllerUrl, string caFingerprint,
            string identityProviderName, string nextCaFingerprint, out IdentityProvider identityProvider,
            out string newCertificate, out string newCertificateFingerprint) {
            // Assigned up front because the path with no new certificate never sets it.
            newCertificateFingerprint = null;

            // Setup the new controller but don't initialize the identity provider yet
            SetNewController(controllerUrl, out newCertificate);

            // Compare certificate from controller against client certificate
            if (!string.IsNullOrEmpty(newCertificate)) {
                // A freshly retrieved certificate with no expected fingerprint to compare against
                // is rejected instead of accepted unchecked.
                if (string.IsNullOrEmpty(caFingerprint)) {
                    Log.Warn(
                        "No certificate found for the controller. Maybe it's removed from keychain or the keychain is not functional.");
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }

                var serverCaFingerprintLower = newCertificate.GetSha256ThumbprintLower();
                if (!CheckFingerprints(serverCaFingerprintLower, caFingerprint, nextCaFingerprint,
                        out newCertificateFingerprint)) {
                    // On a mismatch, CheckFingerprints leaves nextCaFingerprint in the out value.
                    // Resetting it means the caller's variable does not keep an unverified
                    // fingerprint when the exception propagates.
                    newCertificateFingerprint = null;
                    Log.Warn("CA fingerprint does not match the one from the URL. " +
                             $"URL: {caFingerprint}, Controller: {serverCaFingerprintLower}\n" +
                             $"Full Certificate: {newCertificate}");
                    throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                }

                Log.Info("CA fingerprint verified.");
            }

            // Get the provider beforehand to be able to send it in the POST request
            identityProvider = FetchIdentityProvider(identityProviderName);
            Log.Info($"Identity Provider {identityProviderName} found.");
            _identityProvider = identityProvider;
        }

        public void ResetConnection() {
            _controllerApi.ResetConnection();
        }

        /// <summary>
        /// Compares case-insensitively, first with the current fingerprint, then with the next one.
        /// Example: if the controller's thumbprint differs from caFingerprint but equals
        /// nextCaFingerprint in any letter case, the result is true and matchingFingerprint is
        /// nextCaFingerprint. If nextCaFingerprint is null or empty, a mismatch with the current
        /// one returns false.
        /// </summary>
        private static bool CheckFingerprints(string caFingerprintOnController, string caFingerprint,
            string nextCaFingerprint, out string matchingFingerprint) {
            if (caFingerprintOnController.Equals(caFingerprint, StringComparison.InvariantCultureIgnoreCase)) {
                matchingFingerprint = caFingerprint;
                return true;
            }

            matchingFingerprint = nextCaFingerprint;
            return !string.IsNullOrEmpty(nextCaFingerprint) &&
                   caFingerprintOnController.Equals(nextCaFingerprint, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Sets up an HTTP interface to the new controller.
        /// </summary>
        /// <param name="controllerUrl">URL of the controller.</param>
        /// <param name="newCertificate">Certificate of the controller. Null if it was already stored inside the application.</param>
        /// <exception cref="ErrorMessageException">User-visible reason of failure.</exception>
        private void SetNewController(ControllerUrl controllerUrl, out string newCertificate) {
            _controllerUrl = controllerUrl;
            Log.Debug($"HostInfo '{controllerUrl}'");

            try {
                newCertificate = _certificateProvider.RetrieveCaCertificate(controllerUrl, _controllerApi,
                    _secureStorage, _requireCaCertificateInSystemStorage);

                try {
                    // When nothing new was retrieved, the certificate already held by the
                    // certificate provider is used instead.
                    _controllerApi.Initialize(controllerUrl, newCertificate ?? _certificateProvider.CaCertificate);
                }
                catch (CertificateInvalidException e) {
                    // After a successful CA migration, newCertificate stays null, so
                    // InitializeController skips its fingerprint comparison on this path.
                    newCertificate = null;
                    // Only a CA-level failure may fall back to the next CA. Any other certificate
                    // failure, or a failed migration, becomes InvalidCertificateError.
                    if (!e.CA || !_controllerApi.MigrateNextCaCertificate()) {
                        throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
                    }
                }
            }
            catch (ApiVersionIncompatibleException e) {
                newCertificate = null;
                Log.Error($"Incompatible API version with controller '{controllerUrl}'. Details: {e.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException e) {
                Log.Error($"SSL certificate of controller '{controllerUrl}' was not accepted even with the next CA. Details: {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError);
            }
            catch (HttpException e) {
                // Status codes below 500 map to NotAController and the rest to InternalError.
                // Example: 404 gives NotAController, 503 gives InternalError.
                if (e.StatusCode < (int)HttpStatusCode.InternalServerError) {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {e.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }

                Log.Error($"Request to controller '{controllerUrl}' during CA certificate retrieval." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (IOException e) {
                Log.Error($"First connection to controller '{controllerUrl}' has failed. Details: {e.Message}");
                // The raw I/O message is carried through to the user-facing exception.
                throw new IOErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// A null lookup result is treated as an unknown provider. The ErrorMessageException thrown
        /// inside the try is not an HttpException, so it passes through unchanged. HTTP failures
        /// use the same below-500 split as SetNewController.
        /// </summary>
        private IdentityProvider FetchIdentityProvider(string identityProviderName) {
            try {
                var providerName = _controllerApi.FetchIdentityProviderByName(identityProviderName);
                if (providerName == null) {
                    Log.Info($"Identity Provider {identityProviderName} could not be found.");
                    throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
                }

                return IdentityProvider.CreateDefaultProviderFromContract(providerName);
            }
            catch (HttpException e) {
                if (e.StatusCode < (int)HttpStatusCode.InternalServerError) {
                    Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval has been rejected with {e.StatusCode}.");
                    throw new ErrorMessageException(DisplayMessages.NotAController);
                }

                Log.Error($"Request to controller '{_controllerUrl}' during provider name retrieval." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
        }

        #endregion Initialization

        #region Login

        /// <summary>
        /// Only the controller URL is required here, because the provider comes from loginData and
        /// replaces any previous one. The three steps run strictly in order, and a failure in one
        /// skips the rest. HttpSeeOtherException from LoginController is not caught here, so it
        /// reaches the caller without a token cleanup.
        /// </summary>
        public void Login(LoginData loginData, AuthenticationDisplayMessages displayMessages) {
            IsOperationValid();
            _identityProvider = loginData.IdentityProvider;
            Log.Info($"Logging in using '{_identityProvider.Name}'.");
            try {
                LoginController(loginData, displayMessages);
                RetrieveEntitlementToken(loginData);
                UpdateVpnToken();
                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException) {
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (ErrorMessageException) {
                Log.Debug("Failed to login.");
                CleanLoginTokens();
                throw;
            }
            catch (ApiVersionIncompatibleException e) {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
                CleanLoginTokens();
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (OnBoardingOtpException) {
                Log.Info("Two factor authentication required for on-boarding.");
                CleanLoginTokens();
                throw;
            }
            catch (CertificateInvalidException e) {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
                CleanLoginTokens();
                throw new ErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// Both controller URL and provider must already be set. The OTP validation takes the place
        /// of LoginController, and the entitlement and VPN steps are the same as in Login. Unlike
        /// Login, it never calls CleanLoginTokens on failure. The null-conditional handles a
        /// missing response.
        /// </summary>
        public void LoginWithOnBoardingOtp(LoginData loginData, string otp, Func<bool> isCanceled) {
            IsOperationValid(true);
            try {
                var response = _controllerApi.ValidateOnBoardingOtp(_identityProvider, loginData.OnBoardingOtpSeed, otp, isCanceled);
                AddPasswordWarningUserActionIfNeeded(loginData, response?.PasswordWarning);

                RetrieveEntitlementToken(loginData);
                UpdateVpnToken();
                Log.Debug("Successfully retrieved all tokens during login.");
            }
            catch (NoEntitlementException) {
                // SAML providers receive the raw NoEntitlementException. Every other provider gets
                // the generic NoEntitlementToken message.
                if (loginData.IdentityProvider is SamlProvider) 
                    throw;

                throw new ErrorMessageException(DisplayMessages.NoEntitlementToken);
            }
            catch (ApiVersionIncompatibleException e) {
                Log.Error($"Incompatible API version with controller '{_controllerUrl}' on login. Details: {e.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError);
            }
            catch (CertificateInvalidException e) {
                Log.Error($"SSL certificate of controller '{_controllerUrl}' is not accepted. Reason: {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
        }

        /// <summary>
        /// A direct pass-through with no validity check and no exception mapping. A null result
        /// means the provider was not found, as FetchIdentityProvider treats it.
        /// </summary>
        public ProviderNameObject GetProviderDetails(string providerName) {
            Log.Info($"Fetching provider details for '{providerName}'.");
            return _controllerApi.FetchIdentityProviderByName(providerName);
        }

        /// <summary>
        /// Initialize the first connection to the controller.
        /// </summary>
        /// <param name="loginData">The login data required to perform authentication</param>
        /// <exception cref="ErrorMessageException"> When the connection fails or the user does not have an entitlement.</exception>
        private void LoginController(LoginData loginData, AuthenticationDisplayMessages authenticationDisplayMessage) {
            Log.Info("Authenticating for the first time. " + loginData.IdentityProvider.Name);

            _certificateProvider.CleanLoginTokens();

            try {
                try {
                    var response = _controllerApi.UpdateClaimsToken(loginData.IdentityProvider);
                    AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
                }
                catch (CertificateInvalidException e) {
                    // If certificate is invalid and we are not in CA rotation, forward the exception
                    if (!e.CA || !_controllerApi.MigrateNextCaCertificate()) {
                        throw;
                    }

                    var response = _controllerApi.UpdateClaimsToken(loginData.IdentityProvider);
                    AddPasswordWarningUserActionIfNeeded(loginData, response.PasswordWarning);
                }
            }
            catch (HttpSeeOtherException) {
                // External authentication method: the redirect is handled by the caller
                throw;
            }
            catch (HttpNotAcceptableException e) {
                // A Not Acceptable response is reported as an API version mismatch, which Login
                // turns into ApiIncompatibleError.
                throw new ApiVersionIncompatibleException(e.Message, e);
            }
            catch (IOException e) {
                Log.Error($"Connection to controller '{_controllerUrl}' during login has failed. Reason: {e.Message}");
                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpUnauthorizedException) {
                // _identityProvider is the provider Login just took from loginData, so the
                // discarded token belongs to the failed attempt. The caller-supplied
                // AuthenticationFailed text is shown.
                _identityProvider.DiscardToken();
                Log.Warn(authenticationDisplayMessage.AuthenticationFailed);
                throw new ErrorMessageException(authenticationDisplayMessage.AuthenticationFailed);
            }
            catch (HttpPreconditionFailedException e) {
                // The error body is parsed as an on-boarding error. OtpRequired switches the
                // caller to the OTP flow. Any other precondition failure becomes
                // OnBoardingFailedError.
                var restError = Serializer.ToObject<OnBoardingRestErrorContract>(e.Body);

                if (restError.OtpRequired) {
                    throw new OnBoardingOtpException {
                        OtpMessage = restError.OtpMessage,
                        Username = restError.Username
                    };
                }

                Log.Warn($"On-boarding failed on the controller '{_controllerUrl}'. {restError.Message}");
                throw new ErrorMessageException(DisplayMessages.OnBoardingFailedError);
            }
            catch (HttpException e) {
                // Any other HTTP rejection is reported as InternalError.
                Log.Error($"Request to controller '{_controllerUrl}' during login has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InternalError);
            }
            catch (CryptographicException e) {
                throw new ErrorMessageException(e.Message);
            }
            catch (ArgumentException e) {
                // The argument error's message is appended in parentheses to the
                // contact-administrator text.
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator + " (" + e.Message + ")");
            }
            catch (FormatException e) {
                Log.Error($"JSON parsing error. {e}");
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
        }

        /// <summary>
        /// Does nothing when there is no warning. Otherwise it queues a consumable on loginData for
        /// later display.
        /// </summary>
        private static void AddPasswordWarningUserActionIfNeeded(LoginData loginData, PasswordWarningContract passwordWarning) {
            if (passwordWarning != null) {
                loginData.Consumables.Add(new PasswordWarningConsumable(passwordWarning.Message, passwordWarning.Expires));
            }
        }

        /// <summary>
        /// Initialize the entitlement token responsible for tunnel configuration.
        /// </summary>
        /// <exception cref="ErrorMessageException"> When the connection fails or the user does not have an entitlement.</exception>
        private void RetrieveEntitlementToken(LoginData loginData) {
            IsOperationValid(true);
            try {
                Log.Info("Getting entitlement tokens for the first time.");
                var authorizationData = _controllerApi.UpdateEntitlementTokens();
                if (authorizationData.Tokens.Count > 0) {
                    Log.Debug("Successfully retrieved entitlement token(s) during login.");
                    UpdateLoginData(loginData, authorizationData);
                }
                else {
                    Log.Info("No entitlement token could be retrieved during login.");
                    throw new NoEntitlementException();
                }
            }
            catch (IOException e) {
                Log.Error($"Retrieving new entitlement token from '{_controllerUrl}' during login has failed." +
                          $" Reason: {e.Message}");
                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpLicenseException) {
                Log.Warn($"The user license limit has been reached on the controller '{_controllerUrl}'.");
                throw new ErrorMessageException(DisplayMessages.LicenseError);
            }
            catch (HttpException e) {
                Log.Error($"Retrieving entitlement token from controller '{_controllerUrl}' during login has been rejected." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
            catch (FormatException e) {
                Log.Error($"JSON parsing error. {e}");
                throw new ErrorMessageException(DisplayMessages.PleaseContactYourAdministrator);
            }
            catch (InvalidClaimsTokenException e) {
                Log.Warn("Claims token update failed: " + e.Message);
                throw new ErrorMessageException(DisplayMessages.InvalidClaimsToken);
            }
        }

        /// <summary>
        /// The message of the day is queued full-screen only when it is non-empty.
        /// ForceKeepMeSignedIn is always overwritten. Example: with ClientSettings null it becomes
        /// null, not false.
        /// </summary>
        private void UpdateLoginData(LoginData loginData, AuthorizationData authorizationData) {
            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay)) {
                loginData.Consumables.Add(MotdConsumable.GetFullScreen(authorizationData.MessageOfTheDay));
            }

            loginData.ForceKeepMeSignedIn = authorizationData.ClientSettings?.KeepMeSignedIn;
        }

        /// <summary>
        /// Update the vpn certificate.
        /// </summary>
        /// <exception cref="ErrorMessageException"> When the client does not have the permission to make a new certificate.</exception>
        private void UpdateVpnToken() {
            IsOperationValid(true);

            try {
                Log.Info("Updating vpn certificate.");

                if (_controllerApi.UpdateVpnCertificate()) {
                    Log.Debug("Successfully retrieved vpn certificate during login.");
                }
                else {
                    Log.Info("Vpn certificate could not be retrieved during login.");
                    throw new ErrorMessageException(DisplayMessages.LoginFailed);
                }
            }
            catch (IOException e) {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has failed." +
                          $" Reason: {e.Message}");
                throw new IOErrorMessageException(e.Message);
            }
            catch (HttpException e) {
                Log.Error($"Retrieving vpn certificate from controller '{_controllerUrl}' during login has been rejected." +
                          $" Reason: (HTTP {e.StatusCode}) {e.Message}");
                throw new ErrorMessageException(e.Message);
            }
        }

        #endregion Login

        #region Otp

        /// <summary>
        /// Fetch a new OTP seed to register as on-boarding.
        /// </summary>
        /// <returns>An OTP seed.</returns>
        public IOtpSeed InitializeOnBoardingOtpSeed() {
            return _controllerApi.InitializeOnBoardingOtpSeed(_identityProvider);
        }

        /// <summary>
        /// Clears the tokens and the local state, then the controller API. After this,
        /// IsOperationValid throws until InitializeController runs again.
        /// </summary>
        public void CleanUp() {
            CleanLoginTokens();
            _controllerUrl = null;
            _identityProvider = null;
            _controllerApi.CleanUp();
        }

        public void Dispose() {
            CleanUp();
        }

        #endregion Otp
    }
}

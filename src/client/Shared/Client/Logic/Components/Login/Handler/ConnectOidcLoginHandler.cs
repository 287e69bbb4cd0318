/*
 * Drives a login through an external OpenID Connect provider for the login action shared with the
 * base class. It fills the action from a refresh token kept in secure storage, and fetches
 * provider details from the Controller while the provider holds no tokens. It then logs in with
 * the existing tokens, retries a running provider handler, or creates a new handler to renew the
 * tokens. The handler calls back through HandleHandlerInput, which flags the next HandleInput pass
 * to either complete the login or discard the attempt. The fields _providerHandler,
 * _tryProviderLogin, _switchUser and _blockRetry carry state between passes, and
 * CleanProviderHandler and CleanUp reset it.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class ConnectOidcLoginHandler : ConnectLoginHandler<ExternalLoginAction>
    {
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly OidcProvider _provider;
        private readonly ISecureStorage _secureStorage;
        /// <summary>
        /// Non-null only while a provider login is running; together with action.LoginInProgress it
        /// sends the next HandleInput to the retry branch instead of a new attempt.
        /// </summary>
        private ProviderHandler _providerHandler;
        /// <summary>
        /// Set by the provider callback, so the following pass must either log in through
        /// ValidateLogin or treat the provider attempt as failed.
        /// </summary>
        private bool _tryProviderLogin;
        /// <summary>
        /// Keeps a switch-user request after action.SwitchUser has been reset, so RenewToken and
        /// Retry still receive it; cleared together with the provider handler.
        /// </summary>
        private bool _switchUser;
        /// <summary>
        /// Set while RenewToken runs and cleared about one second after it returns. Input arriving
        /// in that window does not retry the handler that was just created.
        /// </summary>
        private bool _blockRetry;

        public ConnectOidcLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
            IControllerLoginApi controllerLoginApi, ISecureStorage secureStorage,
            ProviderHandlerFactory providerHandlerFactory, LoginData loginData, OidcProvider provider)
            : base(actionCenter, appSettings, controllerLoginApi, loginData, new OidcAuthenticationDisplayMessages())
        {
            _providerHandlerFactory = providerHandlerFactory;
            _provider = provider;
            _secureStorage = secureStorage;
        }

        protected override void HandleCancel(ExternalLoginAction action)
        {
            // Cancel is ignored once the provider has called back or when no login is running;
            // otherwise the running handler is dropped and input is requested again.
            if (!_tryProviderLogin && action.LoginInProgress)
            {
                CleanProviderHandler();
                action.LoginInProgress = false;
                RequestNewInput(action);
            }
        }

        protected override void DefaultActionData(ExternalLoginAction action)
        {
            action.Provider = _provider.Name;
            try
            {
                // A stored refresh token prefills the username and the provider's refresh token;
                // if CreateFromJson yields null, the null-conditional reads set both to null.
                OidcRefreshToken oidcRefreshToken =
                    OidcRefreshToken.CreateFromJson(_secureStorage.FetchOidcRefreshToken(_provider.Name));
                action.Username = oidcRefreshToken?.Username;
                _provider.RefreshToken = oidcRefreshToken?.RefreshToken;
            }
            catch (FormatException)
            {
                // Only logged: neither the username nor the provider's refresh token is changed
                // when the stored value cannot be parsed.
                Log.Warn("Stored RefreshToken not properly formatted.");
            }
        }

        protected override void CleanUp(ExternalLoginAction action)
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
            _tryProviderLogin = false;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // Automatic login is governed by the same AutoSaml setting that the SAML handler uses.
            return allowAutoLogin && AppSettings.AutoSaml;
        }

        /// <summary>
        /// Nothing is cleared beyond the base class's reset of action.ErrorMessage.
        /// </summary>
        protected override void RemoveErrorMessages(ExternalLoginAction action)
        {
        }

        private void HandleExceptionsThatCanBeRetried(ExternalLoginAction action)
        {
            // Callers rethrow right after this, so the failure leaves HandleInput while the action
            // stays shown as authenticating.
            action.AutoLoginOngoing = true;

            RequestNewInput(action, true);
        }

        protected override void HandleInput(ExternalLoginAction action)
        {
            try
            {
                // Provider details are fetched from the Controller only while the provider holds
                // no tokens.
                if (!_provider.HasTokens)
                {
                    ProviderNameObject providerNameObject = FetchProviderDetails();
                    _provider.UpdateDetails(providerNameObject);
                }
            }
            catch (IOErrorMessageException ex)
            {
                action.ErrorMessage = ex.ErrorMessage;
                // Outside automatic login the message stays on the action and processing continues
                // below with the details not updated.
                if (AutoLoginOngoing)
                {
                    HandleExceptionsThatCanBeRetried(action);
                    throw;
                }
            }
            catch (ErrorMessageException ex)
            {
                action.ErrorMessage = ex.ErrorMessage;

                RequestNewInput(action);

                return;
            }
            catch (IOException ex)
            {
                // A plain I/O error gets the generic connection message; during automatic login it
                // is rethrown as IOErrorMessageException, like the branch above.
                Log.Warn($"Failed to connect to Controller to download additional provider details: '{ex.Message}'");
                action.ErrorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);
                if (AutoLoginOngoing)
                {
                    HandleExceptionsThatCanBeRetried(action);
                    throw new IOErrorMessageException(action.ErrorMessage.Message);
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"Failed to download additional provider details: '{ex.Message}'");
                action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);

                RequestNewInput(action);

                return;
            }

            // Switching user deletes the stored refresh token so the provider has to authenticate
            // afresh. The flag moves to _switchUser so it survives being reset on the action.
            if (action.SwitchUser)
            {
                _provider.RefreshToken = null;
                action.Username = null;
                _secureStorage.RemoveOidcRefreshToken(_provider.Name);

                _switchUser = action.SwitchUser;
                action.SwitchUser = false;
            }

            // A handler from an earlier pass is still running and has not called back, so it is
            // asked to retry instead of starting a new one.
            if (!_blockRetry && _providerHandler != null && action.LoginInProgress && !_tryProviderLogin)
            {
                RequestNewInput(action);

                try
                {
                    ((OidcHandler)_providerHandler).Retry(_switchUser, action.LiveAppInstance);
                }
                catch (ErrorMessageException ex)
                {
                    Log.Warn($"OIDC retry failed '{ex.Message}'");
                    action.ErrorMessage = ex.ErrorMessage;

                    RequestNewInput(action);
                }
            }
            else
            {
                Log.Debug($"providerHandler is null: {_providerHandler is null}");
                // ValidateLogin runs first and may itself finish the login. A new provider login
                // starts only when that fails, no callback is pending and no handler exists.
                if (!ValidateLogin(action) && !_tryProviderLogin && _providerHandler == null)
                {
                    // An existing error is shown instead of starting the provider, except during
                    // automatic login, where the attempt goes ahead.
                    if (action.ErrorMessage.HasError() && !action.AutoLoginOngoing)
                    {
                        RequestNewInput(action);
                    }
                    else
                    {
                        action.LoginInProgress = true;

                        _providerHandler = _providerHandlerFactory.CreateProviderHandler(_provider, false);

                        try
                        {
                            _blockRetry = true;
                            // RenewToken gets HandleHandlerInput as its callback. A true result
                            // means the tokens are already available, so they are validated at
                            // once and a successful login ends this pass.
                            bool done = _providerHandler.RenewToken(() => HandleHandlerInput(action), action.LiveAppInstance, _switchUser, AutoLoginOngoing);

                            if (done)
                            {
                                _blockRetry = false;
                                CleanProviderHandler();
                                if (ValidateLogin(action))
                                {
                                    return;
                                }

                                // RenewToken reported done, but the tokens did not log in.
                                action.LoginInProgress = false;
                            }
                            // Re-enables retries one second later on a thread-pool continuation
                            // that is not awaited.
                            _ = Task.Delay(1000).ContinueWith(_ => _blockRetry = false, TaskScheduler.Default);

                            // Without a refresh token there is no remembered user, so the
                            // prefilled username is cleared.
                            if (string.IsNullOrEmpty(_provider.RefreshToken))
                            {
                                action.Username = null;
                            }
                        }
                        catch (IOErrorMessageException ex)
                        {
                            Log.Warn($"OIDC login failed '{ex.Message}'");
                            action.ErrorMessage = ex.ErrorMessage;
                            // Rethrown during automatic login; otherwise the attempt is reset so
                            // the next input starts a new provider handler.
                            if (AutoLoginOngoing)
                            {
                                HandleExceptionsThatCanBeRetried(action);
                                throw;
                            }

                            action.LoginInProgress = false;
                            action.Username = null;
                            CleanProviderHandler();
                        }
                        catch (ErrorMessageException ex)
                        {
                            Log.Warn($"OIDC login failed '{ex.Message}'");
                            action.ErrorMessage = ex.ErrorMessage;
                            action.LoginInProgress = false;
                            action.Username = null;
                            CleanProviderHandler();
                        }

                        // Reached after a normal return from RenewToken and after either caught
                        // error, so the user is prompted again in every such case.
                        RequestNewInput(action);
                    }
                }
                else if (_tryProviderLogin)
                {
                    // A successful ValidateLogin calls Finish, whose CleanUp clears
                    // _tryProviderLogin, so this branch only runs when the pass triggered by the
                    // callback did not log in. The tokens are discarded and a default message is
                    // used if none was set.
                    action.LoginInProgress = false;
                    action.Username = null;
                    _tryProviderLogin = false;

                    if (!action.ErrorMessage.HasError())
                    {
                        action.ErrorMessage = new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator);
                    }

                    CleanProviderHandler();
                    _provider.DiscardToken(false);
                    RequestNewInput(action);
                }
            }
        }

        private void HandleHandlerInput(ExternalLoginAction action)
        {
            // Provider callback: it flags the next pass, drops the handler, and completes the
            // pending task with NeedsProcessing.
            _tryProviderLogin = true;
            action.LoginInProgress = false;
            CleanProviderHandler();
            RequestNewInput(action, true);

            RequireProcessing();
        }

        private void CleanProviderHandler()
        {
            // Unlike CleanUp, this also drops a pending switch-user request and leaves
            // _tryProviderLogin untouched.
            _providerHandler?.CleanUp();
            _providerHandler = null;
            _switchUser = false;
        }

        private bool ValidateLogin(ExternalLoginAction action)
        {
            // Without tokens this returns false and leaves the error message as it is.
            if (!_provider.HasTokens)
            {
                Log.Debug("OIDC tokens missing, don't try logging in yet.");
                return false;
            }

            try
            {
                // On success the handler finishes in LoggingIn; Finish also runs CleanUp and
                // completes the task.
                Login();
                Finish(LoginState.LoggingIn);

                return true;
            }
            catch (OnBoardingOtpException ex)
            {
                LoginData.OnBoardingOtpMessage = ex.OtpMessage;

                try
                {
                    // The Controller asks for an on-boarding OTP. If it supplies a username that
                    // the provider lacks, the username is copied over and validation runs again.
                    // The recursion happens at most once, because the provider username is then
                    // non-empty.
                    if (!string.IsNullOrEmpty(ex.Username) && string.IsNullOrEmpty(_provider.Username))
                    {
                        Log.Info(
                            "Couldn't get the username from the  IdToken. Will retry the on-boarding cookie for the username from the Controller");
                        _provider.Username = ex.Username;
                        // Retry by fetching onboarding otp from the controller
                        return ValidateLogin(action);
                    }

                    // With the username known, the OTP seed is prepared and the handler finishes
                    // in the OnBoardingOtp state.
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();

                    Finish(LoginState.OnBoardingOtp);

                    return true;
                }
                catch (ErrorMessageException ex1)
                {
                    action.ErrorMessage = ex1.ErrorMessage;
                }
            }
            catch (IOErrorMessageException ex)
            {
                // Rethrown during automatic login; in every other case the message is stored and
                // false is returned.
                action.ErrorMessage = ex.ErrorMessage;
                if (AutoLoginOngoing)
                {
                    HandleExceptionsThatCanBeRetried(action);
                    throw;
                }
            }
            catch (ErrorMessageException ex)
            {
                action.ErrorMessage = ex.ErrorMessage;
            }

            return false;
        }
    }
}

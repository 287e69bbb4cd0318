/*
 * Drives a login through an external SAML provider in the same passes as the OIDC handler. Each
 * HandleInput fetches the redirect URL from the Controller while no token is held. It then retries
 * a running provider handler, tries to log in with the current token, or starts a new handler
 * whose callback asks for another pass. _providerHandler and _tryProviderLogin carry state between
 * passes. There is no stored refresh token, switch-user or retry blocking, and an HTTP See Other
 * reply during validation counts as not logged in yet.
 */
using System;
using System.IO;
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
using Shared.Debug;
using Shared.Extensions;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class ConnectSamlLoginHandler : ConnectLoginHandler<ExternalLoginAction>
    {
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly SamlProvider _provider;
        private ProviderHandler _providerHandler;
        /// <summary>
        /// True between the provider callback and the next pass, which must then either log in or
        /// discard the token.
        /// </summary>
        private bool _tryProviderLogin;

        public ConnectSamlLoginHandler(IActionCenter actionCenter, AppSettings appSettings,
            IControllerLoginApi controllerLoginApi, ProviderHandlerFactory providerHandlerFactory,
            LoginData loginData, SamlProvider provider)
            : base(actionCenter, appSettings, controllerLoginApi, loginData, new SamlAuthenticationDisplayMessages())
        {
            _providerHandlerFactory = providerHandlerFactory;
            _provider = provider;
        }

        protected override void HandleCancel(ExternalLoginAction action)
        {
            // Cancel is ignored once the provider has called back or when no login is running;
            // otherwise the handler is dropped and input is requested again.
            if (!_tryProviderLogin && action.LoginInProgress)
            {
                CleanProviderHandler();
                action.LoginInProgress = false;
                RequestNewInput(action);
            }
        }

        protected override void DefaultActionData(ExternalLoginAction action)
        {
            // Only the provider name is prefilled; no username is restored.
            action.Provider = _provider.Name;
        }

        protected override void CleanUp(ExternalLoginAction action)
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
            _tryProviderLogin = false;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            return allowAutoLogin && AppSettings.AutoSaml;
        }

        protected override void RemoveErrorMessages(ExternalLoginAction action)
        {
        }

        private void HandleExceptionsThatCanBeRetried(ExternalLoginAction action)
        {
            action.AutoLoginOngoing = true;

            RequestNewInput(action, true);
        }

        protected override void HandleInput(ExternalLoginAction action)
        {
            try
            {
                // The redirect URL is refreshed from the Controller only while the provider has no
                // token.
                if (string.IsNullOrEmpty(_provider.Token))
                {
                    ProviderNameObject providerNameObject = FetchProviderDetails();
                    _provider.RedirectUrl = providerNameObject.RedirectUrl;
                }
            }
            catch (IOErrorMessageException ex)
            {
                action.ErrorMessage = ex.ErrorMessage;
                // Outside automatic login the message stays on the action and processing continues
                // with the old redirect URL.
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
                // is rethrown as IOErrorMessageException.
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

            // A running handler that has not called back is retried with the provider instead of
            // being replaced.
            if (_providerHandler != null && action.LoginInProgress && !_tryProviderLogin)
            {
                RequestNewInput(action);

                try
                {
                    ((SamlHandler)_providerHandler).Retry(_provider, action.LiveAppInstance);
                }
                catch (ErrorMessageException ex)
                {
                    Log.Warn($"SAML retry failed '{ex.Message}'");
                    action.ErrorMessage = ex.ErrorMessage;

                    RequestNewInput(action);
                }
            }
            else if (_providerHandler == null && !ValidateLogin(action) && !_tryProviderLogin)
            {
                // The handler check comes first, so ValidateLogin only runs when no handler
                // exists. Unlike the OIDC handler, any error stops here even during automatic
                // login.
                if (action.ErrorMessage.HasError())
                {
                    RequestNewInput(action);
                }
                else
                {
                    action.LoginInProgress = true;

                    _providerHandler = _providerHandlerFactory.CreateProviderHandler(_provider, false);

                    try
                    {
                        // The return value of RenewToken is not used; this class learns of a
                        // provider result only through the HandleSamlHandlerInput callback.
                        _providerHandler.RenewToken(() => HandleSamlHandlerInput(action), action.LiveAppInstance, false,
                            AutoLoginOngoing);
                    }
                    catch (IOErrorMessageException ex)
                    {
                        Log.Warn($"SAML login failed '{ex.Message}'");
                        action.ErrorMessage = ex.ErrorMessage;
                        // Same steps as HandleExceptionsThatCanBeRetried, written inline, followed
                        // by a rethrow.
                        if (AutoLoginOngoing)
                        {
                            action.AutoLoginOngoing = true;

                            RequestNewInput(action, true);

                            throw;
                        }

                        action.LoginInProgress = false;
                        CleanProviderHandler();
                    }
                    catch (ErrorMessageException ex)
                    {
                        Log.Warn($"SAML login failed '{ex.Message}'");
                        action.ErrorMessage = ex.ErrorMessage;
                        action.LoginInProgress = false;
                        CleanProviderHandler();
                    }

                    // Reached after a normal return and after either caught error, so input is
                    // requested again in every such case.
                    RequestNewInput(action);
                }
            }
            else if (_tryProviderLogin)
            {
                // A successful ValidateLogin would have cleared _tryProviderLogin through Finish
                // and CleanUp, so this runs only when the pass after the callback did not log in.
                action.LoginInProgress = false;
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

        private void HandleSamlHandlerInput(ExternalLoginAction action)
        {
            // Provider callback: it flags the next pass, drops the handler and completes the
            // pending task with NeedsProcessing.
            _tryProviderLogin = true;
            action.LoginInProgress = false;
            CleanProviderHandler();
            RequestNewInput(action, true);

            RequireProcessing();
        }

        private void CleanProviderHandler()
        {
            // Unlike CleanUp, this leaves _tryProviderLogin set, so the next pass can tell that
            // the provider has called back.
            _providerHandler?.CleanUp();
            _providerHandler = null;
        }

        private bool ValidateLogin(ExternalLoginAction action)
        {
            try
            {
                // Login is tried even without a token. A See Other reply just returns false and
                // leaves the action's error message unchanged.
                Login();

                Finish(LoginState.LoggingIn);

                return true;
            }
            catch (HttpSeeOtherException)
            {
                return false;
            }
            catch (OnBoardingOtpException ex)
            {
                LoginData.OnBoardingOtpMessage = ex.OtpMessage;

                try
                {
                    // If the Controller supplies a username that the SAML token lacked, it is
                    // copied to the provider and validation runs again. The recursion happens at
                    // most once, because the provider username is then non-empty.
                    if (!string.IsNullOrEmpty(ex.Username) && string.IsNullOrEmpty(_provider.Username))
                    {
                        Log.Info(
                            "Couldn't get the username from the SAML Token. Will retry the on-boarding cookie for the username from the Controller");
                        _provider.Username = ex.Username;
                        // Retry by fetching onboarding otp from the controller
                        return ValidateLogin(action);
                    }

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
                // During automatic login the action is marked as authenticating and the exception
                // is rethrown; otherwise only the message is stored.
                if (AutoLoginOngoing)
                {
                    action.ErrorMessage = ex.ErrorMessage;
                    action.AutoLoginOngoing = true;

                    RequestNewInput(action, true);

                    throw;
                }

                action.ErrorMessage = ex.ErrorMessage;
            }
            catch (ErrorMessageException ex)
            {
                action.ErrorMessage = ex.ErrorMessage;
            }

            return false;
        }
    }
}

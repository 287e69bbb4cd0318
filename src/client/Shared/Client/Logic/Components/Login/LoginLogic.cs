/*
 * Drives the sign-in of one profile as a small state machine polled through Process. Each call
 * checks the current handler task and, once it has completed, acts on its LoginState. The
 * Controller must be initialized before a handler can process an answer. When initialization
 * fails, its error is kept and handed to the next handler that starts. Handlers are replaced only
 * through Restart, which drops the pending task and disposes the old handler. Auto-login is
 * attempted at most once per instance.
 */
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Factory;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login;

/// Signs the session's profile in: the handler of its identity provider asks the user through the Action Center, then
/// the on-boarding one-time password when the Controller wants one. Runs on the logic thread, one step a tick.
public class LoginLogic : IDisposable
{
    private readonly LoginLogicFactory _factory;
    private readonly IControllerLoginApi _controllerLoginApi;
    private readonly ISecureStorage _secureStorage;
    private readonly Profile _profile;
    private readonly LoginData _loginData;
    private readonly bool _autoLogin;
    private ILoginHandler? _handler;
    /// <summary>
    /// The handler's pending step. While it is null or unfinished, Process returns false.
    /// </summary>
    private Task<LoginHandlerResult>? _task;
    /// <summary>
    /// An error waiting for the next handler start. It is set by a failed Controller
    /// initialization, a failed auto-login or a failed result, and cleared once it has been passed
    /// on.
    /// </summary>
    private ErrorMessage? _errorMessage;
    /// <summary>
    /// Keeps auto-login to one attempt, even when Restart(null) makes Start run again.
    /// </summary>
    private bool _autoLoginTried;

    public LoginLogic(LoginLogicFactory factory, IControllerLoginApi controllerLoginApi, ISecureStorage secureStorage,
        Profile profile, LoginData loginData, bool autoLogin)
    {
        _factory = factory;
        _controllerLoginApi = controllerLoginApi;
        _secureStorage = secureStorage;
        _profile = profile;
        _loginData = loginData;
        _autoLogin = autoLogin;
    }

    /// One step of the sign-in; true once signed in. A logout error or a request to forget the credentials restarts it.
    public bool Process(ErrorMessage logoutErrorMessage, bool removeCredentials, Time currentTime)
    {
        // A logout error or a credentials removal takes priority over any pending step. The
        // handler is replaced at once and started with the logout error.
        if (logoutErrorMessage != null || removeCredentials)
        {
            if (removeCredentials)
            {
                _loginData.IdentityProvider?.DiscardToken();
            }

            Restart(_factory.CreateHandler(_loginData));
            _task = _handler!.StartAsync(null, logoutErrorMessage);
        }

        // There is no handler after construction or after the default case below, so a fresh start
        // runs here.
        if (_handler == null)
        {
            Start();
        }

        if (_task is not { IsCompleted: true })
        {
            return false;
        }

        var result = Collect(_task);
        _task = null;
        switch (result.LoginState)
        {
            case LoginState.NeedsProcessing:
                // The Controller is initialized again if Start could not reach it, and only then
                // does the handler process the answer. Otherwise a new handler starts over and
                // shows the initialization error.
                if (InitializeController())
                {
                    _task = _handler!.ProcessAsync();
                    return false;
                }

                Restart(_factory.CreateHandler(_loginData));
                _task = _handler!.StartAsync(_errorMessage);
                _errorMessage = null;
                return false;
            case LoginState.LoggingIn:
                Log.Info($"Signed in to {_profile.ToLogString()}.");
                _handler!.CleanUp();
                return true;
            // The on-boarding handler reads the message and seed that the previous handler left in
            // the shared _loginData.
            case LoginState.OnBoardingOtp:
                Restart(_factory.CreateOnBoardingOtpHandler(_loginData));
                _task = _handler!.StartAsync();
                return false;
            // Login, Setup and any other state end up here. The handler is dropped and the
            // result's error is kept, so the next Process goes through Start and passes the error
            // on.
            default:
                Restart(null);
                _errorMessage = result.ErrorMessage;
                return false;
        }
    }

    public void Dispose()
    {
        Restart(null);
    }

    private void Start()
    {
        var initialized = InitializeController();
        _handler = _factory.CreateHandler(_loginData);
        if (initialized && _autoLogin && !_autoLoginTried)
        {
            _autoLoginTried = true;
            try
            {
                var signedIn = _handler.AutoLogin(out var result, true);
                // A result that signed in, or that asks for on-boarding, becomes an already
                // completed task, so Process handles it in this same call.
                if (result != null && (signedIn || result.LoginState == LoginState.OnBoardingOtp))
                {
                    _task = Task.FromResult(result);
                    return;
                }

                // A null result or a result without an error keeps the error already pending.
                _errorMessage = result?.ErrorMessage ?? _errorMessage;
            }
            catch (ErrorMessageException e)
            {
                _errorMessage = e.ErrorMessage;
            }

            // Without an error the attempt is still going on (a SAML or OIDC link was sent): keep its handler.
            if (_errorMessage != null)
            {
                Restart(_factory.CreateHandler(_loginData));
            }
        }

        _task = _errorMessage == null ? _handler.StartAsync() : _handler.StartAsync(_errorMessage);
        _errorMessage = null;
    }

    /// Makes the Controller known to the login API: its CA, checked against the profile, and the identity provider.
    private bool InitializeController()
    {
        // The check makes initialization happen once. Later calls return true at once.
        if (_controllerLoginApi.IsControllerInitialized())
        {
            return true;
        }

        try
        {
            _controllerLoginApi.InitializeController(_loginData.ControllerUrl, _profile.CaFingerprint, _profile.IdentityProvider.Name,
                _profile.NextCaFingerprint, out var identityProvider, out var newCertificate, out var newFingerprint);
            // A new CA certificate sent by the Controller is stored under the Controller's host.
            // Its fingerprint becomes the profile's, unless none came with it.
            if (newCertificate != null)
            {
                _secureStorage.StoreCaCertificate(_loginData.ControllerUrl.Url.Host, newCertificate);
                _profile.CaFingerprint = newFingerprint ?? _profile.CaFingerprint;
            }

            // The provider is replaced only when its type differs, so a provider of the same type
            // keeps its existing instance.
            if (_loginData.IdentityProvider?.GetType() != identityProvider.GetType())
            {
                _loginData.IdentityProvider = _profile.IdentityProvider = identityProvider;
            }

            return true;
        }
        catch (ErrorMessageException e)
        {
            Log.Warn($"Could not reach the Controller of {_profile.ToLogString()}: {e.Message}");
            _errorMessage = e.ErrorMessage;
            return false;
        }
    }

    /// <summary>
    /// Reading Result on a faulted task throws AggregateException. An ErrorMessageException inside
    /// it becomes a Login result carrying its message, which sends Process to the default case. Any
    /// other failure propagates.
    /// </summary>
    private static LoginHandlerResult Collect(Task<LoginHandlerResult> task)
    {
        try
        {
            return task.Result;
        }
        catch (AggregateException e) when (e.InnerException is ErrorMessageException error)
        {
            return new LoginHandlerResult(LoginState.Login, error.ErrorMessage);
        }
    }

    private void Restart(ILoginHandler? handler)
    {
        // Clearing the task first keeps Process from collecting a step that belonged to the
        // disposed handler.
        _task = null;
        _handler?.Dispose();
        _handler = handler;
    }
}

/*
 * Gives identity-provider login handlers the Controller calls they share, all working on one
 * LoginData object. A subclass fills that LoginData, then calls LoginOrOnBoard, which runs the
 * login API and finishes with the resulting state. The login API signals the on-boarding case with
 * OnBoardingOtpException. The handler then stores the Controller's message and a fresh seed in
 * LoginData before finishing, so the on-boarding handler created next can read them from the same
 * object.
 */
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Login.Handler;

/// A login handler that signs in at the Controller.
public abstract class ConnectLoginHandler<T> : LoginHandler<T> where T : class, ILoginAction, new()
{
    private readonly IControllerLoginApi _controllerLoginApi;
    private readonly AuthenticationDisplayMessages _authenticationDisplayMessages;

    protected ConnectLoginHandler(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi controllerLoginApi,
        LoginData loginData, AuthenticationDisplayMessages authenticationDisplayMessages) : base(actionCenter)
    {
        AppSettings = appSettings;
        LoginData = loginData;
        _controllerLoginApi = controllerLoginApi;
        _authenticationDisplayMessages = authenticationDisplayMessages;
    }

    protected AppSettings AppSettings { get; }

    protected LoginData LoginData { get; }

    /// <summary>
    /// In LoginOrOnBoard, a return without an exception counts as signed in. The display messages
    /// go along with every call.
    /// </summary>
    protected void Login() => _controllerLoginApi.Login(LoginData, _authenticationDisplayMessages);

    protected ProviderNameObject FetchProviderDetails() => _controllerLoginApi.GetProviderDetails(LoginData.IdentityProvider.Name);

    protected IOtpSeed InitializeOnBoardingOtpSeed() => _controllerLoginApi.InitializeOnBoardingOtpSeed();

    /// Signs in; true when signed in, false when the Controller first asks for the one-time password that
    /// registers this device.
    protected bool LoginOrOnBoard()
    {
        try
        {
            Login();
            Finish(LoginState.LoggingIn);
            return true;
        }
        catch (OnBoardingOtpException e)
        {
            // Both fields are set before Finish. The on-boarding handler builds its prompt from
            // the message first and falls back to the seed's message.
            LoginData.OnBoardingOtpMessage = e.OtpMessage;
            LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
            Finish(LoginState.OnBoardingOtp);
            return false;
        }
    }
}

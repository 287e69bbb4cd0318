/*
 * Asks the user for the on-boarding one-time password and sends it to the Controller. The prompt
 * comes from the message and seed that LoginOrOnBoard left in the shared LoginData. The seed's
 * type decides whether the answer is typed, approved by push, or produced by a security key. A
 * failure that can be retried puts an error on the same action and asks again. A failed
 * on-boarding login or a cancel returns to LoginState.Login.
 */
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.Login.Handler;

/// Registers the device with the one-time password the Controller asked for at sign-in.
public class OnBoardingOtpLoginHandler(IActionCenter actionCenter, IControllerLoginApi controllerLoginApi, LoginData loginData)
    : LoginHandler<OtpLoginAction>(actionCenter)
{
    /// <summary>
    /// Auto-login never applies here, because the password has to come from the user.
    /// </summary>
    protected override bool CanAutoLogin(bool allowAutoLogin) => false;

    protected override void DefaultActionData(OtpLoginAction action)
    {
        action.Message = loginData.OnBoardingOtpMessage ?? loginData.OnBoardingOtpSeed?.Message;
        action.Push = loginData.OnBoardingOtpSeed is PushOtp;
        action.Fido2 = loginData.OnBoardingOtpSeed is FIDO2Otp;
    }

    protected override void HandleInput(OtpLoginAction action)
    {
        var otp = action.Pin;
        // The pin is taken off the action and cleared, so a repeated prompt does not carry the old
        // answer.
        action.Pin = null;
        if (action.Fido2)
        {
            // For FIDO2, the seed's message is the input to the security-key assertion, and the
            // assertion's output replaces otp. Any result other than OK asks again.
            if (Fido2Wrapper.shim_fido2_get_assertion(loginData.OnBoardingOtpSeed?.Message ?? "", otp, out otp) != Fido2Wrapper.Fido2Result.OK)
            {
                action.ErrorMessage = new ErrorMessage(I18NHelper.Localize("NoSecurityKey"));
                RequestNewInput(action);
                return;
            }
        }
        else if (action.Push)
        {
            // A push has no typed answer, so the fixed string "push" is sent instead, and it
            // passes the empty check below.
            otp = "push";
        }

        if (string.IsNullOrWhiteSpace(otp))
        {
            action.ErrorMessage = new ErrorMessage(I18NHelper.Localize("EmptyAnswer"));
            RequestNewInput(action);
            return;
        }

        try
        {
            // The third argument is a callback that always returns false.
            controllerLoginApi.LoginWithOnBoardingOtp(loginData, otp, () => false);
            Finish(LoginState.LoggingIn);
        }
        catch (OnBoardingLoginException)
        {
            Finish(LoginState.Login);
        }
        catch (RadiusReinitializeException e)
        {
            // The seed in LoginData is replaced before asking again, so a FIDO2 answer to the new
            // prompt is asserted against the new seed's message.
            loginData.OnBoardingOtpSeed = controllerLoginApi.InitializeOnBoardingOtpSeed();
            action.ErrorMessage = new ErrorMessage(e.Message);
            RequestNewInput(action);
        }
        catch (ErrorMessageException e)
        {
            action.ErrorMessage = e.ErrorMessage;
            RequestNewInput(action);
        }
    }

    protected override void HandleCancel(OtpLoginAction action) => Finish(LoginState.Login);

    protected override void RemoveErrorMessages(OtpLoginAction action)
    {
    }
}

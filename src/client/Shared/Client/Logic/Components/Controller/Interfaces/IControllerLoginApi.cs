/*
 * Controller calls used during sign-in. InitializeController returns three results through out
 * parameters: the identity provider, and a new certificate with its fingerprint. The OTP sign-in
 * takes a Func<bool> that the implementation can poll.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller.Interfaces;

public interface IControllerLoginApi
{
    bool IsControllerInitialized();
    void InitializeController(ControllerUrl controllerUrl, string caFingerprint, string identityProviderName,
        string nextCaFingerprint, out IdentityProvider identityProvider, out string newCertificate,
        out string newCertificateFingerprint);
    void ResetConnection();
    void Login(LoginData loginData, AuthenticationDisplayMessages displayMessages);
    void LoginWithOnBoardingOtp(LoginData loginData, string otp, Func<bool> isCanceled);
    ProviderNameObject GetProviderDetails(string providerName);
    IOtpSeed InitializeOnBoardingOtpSeed();
    void CleanUp();
}

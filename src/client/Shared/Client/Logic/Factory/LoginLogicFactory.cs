/*
 * Creates the LoginLogic of one profile, which gets this factory back as a parameter, and the
 * login handler matching its identity provider type. All handlers share the factory's Action
 * Center, settings and Controller login API.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.Factory;

/// Builds the sign-in of one profile's session and the handlers of its identity providers.
public class LoginLogicFactory(ActionCenter actionCenter, AppSettings appSettings, ControllerLoginApi controllerLoginApi,
    ISecureStorage secureStorage, IConfiguratorManager configuratorManager, ProviderHandlerFactory providerHandlerFactory, Profile profile)
{
    public LoginLogic Create(LoginData loginData, bool shouldAutoLogin, bool isSso)
    {
        // Auto-login is requested when either flag is set; for example shouldAutoLogin false and
        // isSso true gives true.
        return new LoginLogic(this, controllerLoginApi, secureStorage, profile, loginData, shouldAutoLogin || isSso);
    }

    public ILoginHandler CreateHandler(LoginData loginData)
    {
        // The cases are tested in order, so a provider that subclasses an earlier case goes there;
        // any other provider, null included, throws ArgumentException.
        return loginData.IdentityProvider switch
        {
            SamlProvider saml => new ConnectSamlLoginHandler(actionCenter, appSettings, controllerLoginApi, providerHandlerFactory, loginData, saml),
            OidcProvider oidc => new ConnectOidcLoginHandler(actionCenter, appSettings, controllerLoginApi, secureStorage, providerHandlerFactory, loginData, oidc),
            CertificateProvider certificate => new ConnectCertificateLoginHandler(actionCenter, appSettings, controllerLoginApi, loginData, certificate, configuratorManager),
            CredentialProvider credentials => new ConnectCredentialsLoginHandler(actionCenter, appSettings, controllerLoginApi, loginData, credentials, secureStorage, profile.Id),
            var provider => throw new ArgumentException($"No sign-in for {provider}.")
        };
    }

    /// <summary>
    /// The on-boarding one-time password handler is the same whatever the identity provider type.
    /// </summary>
    public ILoginHandler CreateOnBoardingOtpHandler(LoginData loginData) => new OnBoardingOtpLoginHandler(actionCenter, controllerLoginApi, loginData);
}

/*
 * Creates one profile's SessionLogic with a new set of per-session services: its own ActionCenter,
 * TokenProvider, certificate provider, device claims handler and Controller API, which the login
 * and connected factories built here share. Secure storage, settings, the shortcut handler, the
 * log package handler and the StatusProvider come from outside and are the same for every session.
 */
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Provider;
using Shared.Debug;

namespace Shared.Client.Logic.Factory;

/// Builds the session of a profile with its own tokens, Controller connection and Action Center.
public class SessionLogicFactory(AppConfiguration appConfiguration, AppSettings appSettings, IConfiguratorManager configuratorManager,
    IShortcutHandler shortcutHandler, LogPackageHandler logPackageHandler, Func<IVersionUpdateLogic> versionUpdateLogicFactory,
    Func<IVpnDriver> vpnDriverFactory, StatusProvider statusProvider)
{
    public ISessionLogic Create(Profile profile, bool shouldAutoLogin)
    {
        var secureStorage = appConfiguration.SecureStorage;
        // This one ActionCenter goes to the login handlers, the provider handler factory, the
        // connected logic and the session itself.
        var actionCenter = new ActionCenter(shortcutHandler);
        var tokenProvider = new TokenProvider();
        var certificateProvider = new Provider.CertificateProvider(secureStorage, tokenProvider);
        var deviceClaimsHandler = new DeviceClaimsHandler(appSettings.Setup, appConfiguration, appSettings.ClientType);
        // ControllerApi and ControllerLoginApi are given the same TokenProvider and certificate
        // provider instances.
        var controllerApi = new ControllerApi(secureStorage, appConfiguration.SystemInformationProvider, certificateProvider, tokenProvider,
            appSettings.Setup, deviceClaimsHandler, new OverrideSrcIpProvider(), appConfiguration.SettingsManager.TimeoutSettings.ControllerConnectionTimeout);
        var loginApi = new ControllerLoginApi(controllerApi, certificateProvider, secureStorage, tokenProvider, appConfiguration.SettingsManager.ProtectionProfileMode);
        var loginLogicFactory = new LoginLogicFactory(actionCenter, appSettings, loginApi, secureStorage, configuratorManager,
            new ProviderHandlerFactory(actionCenter, secureStorage, certificateProvider), profile);
        var connectedLogicFactory = new ConnectedLogicFactory(appConfiguration, actionCenter, tokenProvider, certificateProvider,
            deviceClaimsHandler, controllerApi, logPackageHandler, vpnDriverFactory);
        // versionUpdateLogicFactory is called once per session, so each SessionLogic gets its own
        // version update logic.
        return new SessionLogic(actionCenter, profile, tokenProvider, deviceClaimsHandler, loginLogicFactory, connectedLogicFactory,
            appConfiguration, versionUpdateLogicFactory(), statusProvider, new SessionDetailsHandler(), certificateProvider,
            shouldAutoLogin, appSettings.ClientType, controllerApi);
    }
}

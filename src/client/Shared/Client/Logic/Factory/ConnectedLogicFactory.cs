/*
 * Creates a connected session's logic objects from the session's shared services.
 * CreateVpnDriverLogic must run before CreateSitesLogic: it calls the driver factory and keeps the
 * driver in _vpnDriver, which CreateSitesLogic casts to IVpnDriverControlChannelCommunication to
 * open the gateways' control channels. The Action Center, token and certificate providers, device
 * claims handler and Controller API given to the constructor are passed on to each part.
 */
using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Factory;

/// Builds the parts of a signed-in session. The VPN driver comes from the given factory (the proxy driver by default).
public class ConnectedLogicFactory(AppConfiguration appConfiguration, ActionCenter actionCenter, ITokenProvider tokenProvider,
    ICertificateProvider certificateProvider, DeviceClaimsHandler deviceClaimsHandler, ControllerApi controllerApi,
    LogPackageHandler logPackageHandler, Func<IVpnDriver> vpnDriverFactory)
{
    /// <summary>
    /// Set by CreateVpnDriverLogic; null before that and replaced on each call.
    /// </summary>
    private IVpnDriver? _vpnDriver;

    public SiteStatusProvider CreateSiteStatusProvider(LoginData loginData) => new(tokenProvider, certificateProvider);

    public IDeviceNetworkLogic CreateDeviceNetworkLogic(SiteStatusProvider siteStatusProvider) =>
        new DeviceNetworkLogic(tokenProvider, siteStatusProvider, appConfiguration.SystemInformationProvider);

    public VpnDriverLogic CreateVpnDriverLogic(SiteStatusProvider siteStatusProvider)
    {
        // Each call makes a new driver from the factory.
        _vpnDriver = vpnDriverFactory();
        return new VpnDriverLogic(_vpnDriver, new RetryTimer(5, RetryTimer.Behavior.Inactive), siteStatusProvider, certificateProvider);
    }

    /// <summary>
    /// The login data's IdentityProvider goes to UserActionLifeCycleLogic, and controllerApi is
    /// given as its remedy action handler.
    /// </summary>
    public UserActionLifeCycleLogic CreateUserActionLifeCycleLogic(LoginData loginData) =>
        new(actionCenter, controllerApi, deviceClaimsHandler, loginData.IdentityProvider);

    public SitesLogic CreateSitesLogic(ITokenProvider sessionTokenProvider, UserActionLifeCycleLogic userActionLifeCycleLogic, SiteStatusProvider siteStatusProvider)
    {
        // The null-forgiving operator assumes CreateVpnDriverLogic has already run; the cast
        // throws InvalidCastException if the driver does not also implement
        // IVpnDriverControlChannelCommunication, as VpnDriverGeneric does.
        var gatewayLogicFactory = new GatewayLogicFactory(new VpnDriverControlChannelFactory((IVpnDriverControlChannelCommunication)_vpnDriver!),
            sessionTokenProvider, deviceClaimsHandler, siteStatusProvider, userActionLifeCycleLogic, logPackageHandler);
        return new SitesLogic(gatewayLogicFactory, siteStatusProvider);
    }

    public ClientAppLogic CreateClientAppLogic(ITokenProvider sessionTokenProvider, SitesLogic sitesLogic, UserActionLifeCycleLogic userActionLifeCycleLogic) =>
        new(actionCenter, sitesLogic, userActionLifeCycleLogic);

    public ControllerLogic CreateControllerLogic(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic, SiteStatusProvider siteStatusProvider) =>
        new(controllerApi, tokenProvider, certificateProvider, loginData);
}

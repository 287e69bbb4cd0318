/*
 * Signs a ControllerClient in with local credentials and wires the site stack by hand: a status
 * provider, the proxy VPN driver and its logic, the user-action life cycle, and SitesLogic built
 * from a gateway logic factory. Nothing here runs by itself. Each Tick processes the life cycle,
 * then the driver logic, then site synchronization, so tests poll with a Tick between checks.
 */
using Shared.Base.Types;
using Shared.Client.App.Platform;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Proxy;

namespace Shared.Tests.Sites;

/// A signed-in client whose sites are connected through the proxy VPN driver, joined as a session joins them.
public sealed class SiteSession : IDisposable
{
    public SiteSession(CollectiveFixture collective, string username = "alice", string password = "alice-password")
    {
        // Login runs before the status provider and gateway parts are built on the client's token
        // and certificate providers.
        LoginData = Client.Initialize(collective.ControllerUrl, collective.Server.CaFingerprint, "local", username, password);
        Client.LoginApi.Login(LoginData, new AuthenticationDisplayMessages());
        SiteStatusProvider = new SiteStatusProvider(Client.TokenProvider, Client.CertificateProvider);
        Driver = new ProxyVpnDriver(new NullProxyAutoConfig());
        VpnDriverLogic = new VpnDriverLogic(Driver, new RetryTimer(2, RetryTimer.Behavior.Inactive), SiteStatusProvider, Client.CertificateProvider);
        LifeCycle = new UserActionLifeCycleLogic(ActionCenter, Client.ControllerApi, Client.DeviceClaimsHandler, LoginData.IdentityProvider);
        var gatewayLogicFactory = new GatewayLogicFactory(new VpnDriverControlChannelFactory(Driver), Client.TokenProvider,
            Client.DeviceClaimsHandler, SiteStatusProvider, LifeCycle, new LogPackageHandler(Client.DataFolder));
        SitesLogic = new SitesLogic(gatewayLogicFactory, SiteStatusProvider);
        // Called once at the end, after every part that reads site statuses has been built.
        SiteStatusProvider.UpdateSiteConfig();
    }

    public ControllerClient Client { get; } = new();
    public LoginData LoginData { get; }
    public ActionCenter ActionCenter { get; } = new(new ShortcutHandler());
    public SiteStatusProvider SiteStatusProvider { get; }
    public ProxyVpnDriver Driver { get; }
    public VpnDriverLogic VpnDriverLogic { get; }
    public UserActionLifeCycleLogic LifeCycle { get; }
    public SitesLogic SitesLogic { get; }

    /// One tick of the session's logic thread.
    public void Tick()
    {
        // One timestamp serves both the driver logic and the site synchronization of this tick.
        var now = Time.GetTimeInSecondsSinceStart();
        LifeCycle.Process();
        VpnDriverLogic.Process(now);
        // The flag is true only when the statuses differ from the last read, and SynchronizeSites
        // gets both the list and the flag.
        var changed = SiteStatusProvider.GetSitesOnChange(out var sites);
        SitesLogic.SynchronizeSites(sites, changed, now);
    }

    /// <summary>
    /// No site list gives false, while an empty list gives true, because All over no items is true.
    /// </summary>
    public bool AllSitesAre(SiteState state) => SitesLogic.GetSites()?.All(site => site.State == state) == true;

    public void Dispose()
    {
        // Each part is disposed before the client it was built on.
        SitesLogic.Dispose();
        VpnDriverLogic.Dispose();
        SiteStatusProvider.Dispose();
        Client.Dispose();
    }
}

/*
 * Keeps one gateway logic per site whose tunnel the driver reports as connected, creating and
 * disposing them as site statuses change and driving every one of them on each SynchronizeSites
 * call. A site's ClientAppSource outlives its gateway logic, so a site that reconnects hands the
 * same source to its new logic. GetSites lays the driver statuses and gateway connections over the
 * configured sites, and GetConnectedSites counts the result. While the session is suspended, every
 * sync disposes all gateway logics.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Sites;

/// A gateway logic for each site whose tunnel is up; it logs in to the gateway and keeps its tokens current.
public class SitesLogic(IGatewayLogicFactory gatewayLogicFactory, SiteStatusProvider siteStatusProvider) : IDisposable
{
    /// <summary>
    /// Keyed by site name; holds only logics the factory actually returned.
    /// </summary>
    private readonly Dictionary<string, IGatewayLogic> _gatewayLogics = new();
    /// <summary>
    /// Never cleared, not even by Dispose, so app sources survive disconnects and suspension.
    /// </summary>
    private readonly Dictionary<string, ClientAppSource> _clientAppSources = new();

    public LogicStatus Status { get; private set; } = LogicStatus.None;

    /// The apps each site's gateway sent, by site name.
    public IReadOnlyDictionary<string, ClientAppSource> ClientAppSources => _clientAppSources;

    public void SynchronizeSites(Types.Sites sites, bool sitesChanged, Time currentTime)
    {
        // Checked before sitesChanged, so statuses are ignored while suspended. After resume,
        // logics are created only on a sync whose sitesChanged is true.
        if (siteStatusProvider.Suspended)
        {
            // A suspended session keeps no gateway sessions; they log in again on resume.
            Dispose();
            Status = LogicStatus.Idle;
            return;
        }

        if (sitesChanged)
        {
            foreach (var (name, status) in sites.Statuses)
            {
                // A Connecting site, or one without a gateway id, gets no logic yet. If the
                // factory returns null, a later sync with changed sites tries again.
                if (status.SiteState == SiteState.Connected && !_gatewayLogics.ContainsKey(name) && status.GatewayId != null)
                {
                    var source = _clientAppSources.TryGetValue(name, out var existing) ? existing : _clientAppSources[name] = new ClientAppSource();
                    // The third argument joins name and gateway id, e.g. site hq with gateway g1
                    // gives hq/g1.
                    var gatewayLogic = gatewayLogicFactory.CreateGatewayLogic(name, status.GatewayId, $"{name}/{status.GatewayId}", source);
                    if (gatewayLogic != null)
                    {
                        _gatewayLogics[name] = gatewayLogic;
                    }
                }
                else if (status.SiteState == SiteState.Disconnected && _gatewayLogics.Remove(name, out var gatewayLogic))
                {
                    Log.Info($"Site '{name}' is disconnected.");
                    gatewayLogic.Dispose();
                }
            }
        }

        // Runs on every call, whether or not the sites changed.
        foreach (var gatewayLogic in _gatewayLogics.Values)
        {
            gatewayLogic.Process(currentTime);
        }

        // No logics and no site config gives None; otherwise it is Working if any logic needs an
        // update, else Idle. For example, two logics with one needing an update gives Working.
        Status = _gatewayLogics.Count == 0 && siteStatusProvider.SiteConfig == null ? LogicStatus.None
            : _gatewayLogics.Values.Any(gatewayLogic => gatewayLogic.NeedsUpdate) ? LogicStatus.Working : LogicStatus.Idle;
    }

    /// The sites of the configuration with the state of their tunnel and gateway.
    public List<Site>? GetSites()
    {
        // The configured Site objects are updated in place and the same list is returned.
        var sites = siteStatusProvider.SiteConfig?.Sites;
        if (sites == null) return null;
        var statuses = siteStatusProvider.Statuses;
        foreach (var site in sites)
        {
            var state = !siteStatusProvider.Suspended && statuses.TryGetValue(site.Name, out var status) ? status.SiteState : SiteState.Disconnected;
            // A connected tunnel shows as Connecting until its gateway logic exists and is
            // connected.
            site.State = state == SiteState.Connected && !(_gatewayLogics.TryGetValue(site.Name, out var gatewayLogic) && gatewayLogic.IsConnected)
                ? SiteState.Connecting
                : state;
        }

        return sites;
    }

    public SessionLogic.ConnectedSitesStatus GetConnectedSites()
    {
        var sites = GetSites();
        var connected = sites?.Count(site => site.State == SiteState.Connected) ?? 0;
        // For example, 3 sites with 2 connected gives Partially; no config gives None. A count
        // above zero means sites is not null here.
        return connected == 0 ? SessionLogic.ConnectedSitesStatus.None
            : connected == sites!.Count ? SessionLogic.ConnectedSitesStatus.All
            : SessionLogic.ConnectedSitesStatus.Partially;
    }

    public void NotifySitesUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        Log.Info($"Unreachable sites: {string.Join(", ", unreachableSites)}; fallback: {string.Join(", ", fallbackSites)}");
        // Gateways get only the unreachable list; the fallback sites are only logged.
        foreach (var gatewayLogic in _gatewayLogics.Values)
        {
            gatewayLogic.NotifySitesUnreachableUpdated(unreachableSites);
        }
    }

    /// <summary>
    /// Leaves Status and the app sources as they are; calling it again on an empty map does
    /// nothing.
    /// </summary>
    public void Dispose()
    {
        foreach (var gatewayLogic in _gatewayLogics.Values)
        {
            gatewayLogic.Dispose();
        }

        _gatewayLogics.Clear();
    }
}

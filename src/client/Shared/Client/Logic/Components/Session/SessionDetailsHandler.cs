/*
 * Collects the session's username, token expiry, suspension, banner and site states into one
 * SessionDetails object. After each change it raises OnSessionDetailsUpdated and then
 * OnWebStatusUpdated. Site updates are compared with the last seen states, so an unchanged list
 * raises no events. CleanUp replaces the details object, so anyone holding the old SessionDetails
 * keeps the values from before the cleanup.
 */
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Session;

public delegate void SitesUnreachableUpdatedDelegate(List<string> fallbackSites, List<string> unreachableSites);

/// Keeps the session's details for the UI and tells the gateways which sites are unreachable.
public class SessionDetailsHandler
{
    private List<SiteEntitlements> _entitlements = new();
    private List<(string, SiteState)> _siteStates = new();

    public event System.Action? OnSessionDetailsUpdated;
    public event SitesUnreachableUpdatedDelegate? OnSitesUnreachableUpdated;
    public event System.Action? OnWebStatusUpdated;

    public SessionDetails SessionDetails { get; private set; } = new();

    public void OnNewClaimsToken(AuthenticationData? authenticationData)
    {
        // A missing token keeps the last username, and a new token always clears the expired flag.
        SessionDetails.Username = authenticationData?.ClaimsToken.Info.Username ?? SessionDetails.Username;
        SessionDetails.ClaimsTokenExpired = false;
        Updated();
    }

    public void OnClaimsTokenExpired()
    {
        SessionDetails.ClaimsTokenExpired = true;
        Updated();
    }

    public void OnNewEntitlementTokens(AuthorizationData authorizationData)
    {
        _entitlements = authorizationData.SiteEntitlements.ToList();
        Updated();
    }

    public void Suspend(bool byPolicy)
    {
        SessionDetails.Suspended = true;
        SessionDetails.SuspendedByPolicy = byPolicy;
        Updated();
    }

    public void Resume()
    {
        SessionDetails.Suspended = SessionDetails.SuspendedByPolicy = false;
        Updated();
    }

    public void OnPortalBannerShown()
    {
        SessionDetails.PortalBannerShown = true;
        Updated();
    }

    /// The sites' states; when some are down while others are up, the gateways of the others hear of it.
    public void UpdateSites(List<Site>? sites)
    {
        sites ??= new List<Site>();
        var unreachable = sites.Where(site => site.State == SiteState.Disconnected).Select(site => site.Name).ToList();
        var states = sites.Select(site => (site.Name, site.State)).ToList();
        // Sites is replaced even when the states are unchanged, so the other site data stays
        // current; only the events are skipped.
        SessionDetails.Sites = sites.ToList();
        if (states.SequenceEqual(_siteStates)) return;
        _siteStates = states;

        // Example: A Connected and B Disconnected give unreachable [B] and fallback [A], and the
        // event fires when [B] differs from the last list. With both disconnected, 2 is not less
        // than 2, so nothing fires. Sites in any other state count in neither list, and the
        // comparison depends on order.
        if (!unreachable.SequenceEqual(SessionDetails.UnreachableSites) && unreachable.Count < sites.Count)
        {
            var fallback = sites.Where(site => site.State == SiteState.Connected).Select(site => site.Name).ToList();
            OnSitesUnreachableUpdated?.Invoke(fallback, unreachable);
        }

        SessionDetails.UnreachableSites = unreachable;
        Updated();
    }

    /// The entitlements of each site, as saved with the logs.
    public List<SiteEntitlements> GetEntitlementsContracts() => _entitlements;

    public void CleanUp()
    {
        var bannerShown = SessionDetails.PortalBannerShown;
        // The portal banner flag survives the cleanup, and everything else starts empty.
        SessionDetails = new SessionDetails { PortalBannerShown = bannerShown };
        _siteStates = new List<(string, SiteState)>();
        _entitlements = new List<SiteEntitlements>();
        Updated();
    }

    private void Updated()
    {
        OnSessionDetailsUpdated?.Invoke();
        OnWebStatusUpdated?.Invoke();
    }
}

/*
 * Keeps the latest status of each site and rebuilds the site configuration whenever the
 * entitlement tokens or the VPN certificate change. Writes to Sites merge new statuses under a
 * lock and record which sites changed and which went from a gateway to Disconnected.
 * GetSitesOnChange and PopDisconnectedSites hand these records out once and clear them.
 * UpdateSiteConfig combines each entitlement token with its SPA key and the certificates, then
 * raises OnSiteConfigUpdated.
 */
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider;

/// Builds the site configuration from the entitlement tokens and the certificates, and keeps the sites' statuses.
public class SiteStatusProvider : ISiteStatusProvider, IDisposable
{
    private readonly ITokenProvider _tokenProvider;
    private readonly ICertificateProvider _certificateProvider;
    private readonly object _lock = new();
    private readonly Dictionary<string, SiteStatus> _statuses = new();
    /// <summary>
    /// Statuses changed since the last GetSitesOnChange; a site that changed twice keeps only its
    /// newest status.
    /// </summary>
    private readonly Dictionary<string, SiteStatus> _changed = new();
    private readonly List<DisconnectedGateway> _disconnected = new();

    public event Action<SiteConfig> OnSiteConfigUpdated;

    public SiteStatusProvider(ITokenProvider tokenProvider, ICertificateProvider certificateProvider)
    {
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdated;
        _certificateProvider.OnVpnCertificateUpdated += UpdateSiteConfig;
    }

    public SiteConfig? SiteConfig { get; private set; }

    public bool Suspended { get; set; }

    public Components.Sites.Types.Sites Sites
    {
        set
        {
            lock (_lock)
            {
                foreach (var (name, status) in value.Statuses)
                {
                    // Only Status and GatewayId are compared, so a status that differs in nothing
                    // else is not recorded as changed.
                    if (_statuses.TryGetValue(name, out var previous) && previous.Status == status.Status && previous.GatewayId == status.GatewayId)
                    {
                        continue;
                    }

                    // Example: a previous status in any state but Disconnected at gateway "g1",
                    // followed by a Disconnected one, queues (name, "g1"). A site never seen
                    // before, or one without a gateway, queues nothing.
                    if (previous?.GatewayId != null && previous.SiteState != SiteState.Disconnected && status.SiteState == SiteState.Disconnected)
                    {
                        _disconnected.Add(new DisconnectedGateway(name, previous.GatewayId));
                    }

                    _statuses[name] = status;
                    _changed[name] = status;
                }
            }
        }
    }

    /// The last status of each site.
    public IReadOnlyDictionary<string, SiteStatus> Statuses
    {
        get
        {
            // Returns a copy, so callers can read it while the setter changes the live dictionary.
            lock (_lock) return new Dictionary<string, SiteStatus>(_statuses);
        }
    }

    public bool ArePrerequisitesFulfilled()
    {
        // Connecting needs a site configuration and a VPN certificate. Expiring tokens still pass;
        // only Expired blocks.
        return !Suspended && SiteConfig != null && !string.IsNullOrEmpty(_certificateProvider.VpnCertificate) &&
               _tokenProvider.ClaimsTokenValidity != TokenValidity.Expired &&
               _tokenProvider.EntitlementTokensValidity != TokenValidity.Expired;
    }

    /// The statuses that changed since the last call; false when none did.
    public bool GetSitesOnChange(out Components.Sites.Types.Sites sites)
    {
        lock (_lock)
        {
            sites = new Components.Sites.Types.Sites(new Dictionary<string, SiteStatus>(_changed));
            _changed.Clear();
            return sites.Statuses.Count > 0;
        }
    }

    public List<DisconnectedGateway> PopDisconnectedSites()
    {
        lock (_lock)
        {
            var disconnected = new List<DisconnectedGateway>(_disconnected);
            _disconnected.Clear();
            return disconnected;
        }
    }

    public void SetAllSitesDisconnected()
    {
        // Goes through the Sites setter with a default SiteStatus for every known site, so the
        // change and disconnection bookkeeping applies as for any update.
        Sites = new Components.Sites.Types.Sites(_statuses.Keys.ToDictionary(name => name, _ => new SiteStatus()));
    }

    /// The sites of the current entitlement tokens, with the current VPN and CA certificates.
    public void UpdateSiteConfig()
    {
        var tokens = _tokenProvider.AuthorizationData?.Tokens;
        // Without entitlement tokens or a VPN certificate, the previous SiteConfig is kept and no
        // event is raised.
        if (tokens == null || string.IsNullOrEmpty(_certificateProvider.VpnCertificate))
        {
            return;
        }

        var authorizationData = _tokenProvider.AuthorizationData!;
        SiteConfig = new SiteConfig
        {
            Sites = tokens.Select(token =>
            {
                var spa = _certificateProvider.GetSpa(token);
                // A site gets SPA settings, in tcp mode, only when the certificate provider has a
                // key for its token.
                return SiteParser.CreateSite(token, spa.Key == null ? null : new SpaConfigWithMode { Mode = "tcp", Name = spa.Name, Key = spa.Key });
            }).ToList(),
            ClientCertificateP12 = _certificateProvider.VpnCertificate,
            CaCert = _certificateProvider.CaCertificate,
            ProxyAutoConfigUrl = authorizationData.ProxyAutoConfigUrl,
            ProxyAutoConfigUrlPersist = authorizationData.ProxyAutoConfigPersist
        };
        Log.Info($"Site configuration updated: {SiteConfig}");
        OnSiteConfigUpdated?.Invoke(SiteConfig);
    }

    public void Dispose()
    {
        // Unsubscribes what the constructor subscribed, so the token and certificate providers no
        // longer call in after disposal.
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdated;
        _certificateProvider.OnVpnCertificateUpdated -= UpdateSiteConfig;
    }

    private void HandleEntitlementTokensUpdated(AuthorizationData authorizationData) => UpdateSiteConfig();
}

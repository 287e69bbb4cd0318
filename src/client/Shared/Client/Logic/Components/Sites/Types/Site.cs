/*
 * Holds one site's tunnel settings, fixed at construction, alongside display fields such as
 * Description and EntitlementCount that stay settable.
 */
using System.Text.Json.Serialization;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Sites.Types;

/// A site of the session: its tunnel settings from the entitlement token, and what the UI shows of it.
public class Site(string name, string shortName, string? allocatedIpv4, string? allocatedIpv6, List<Gateway.Types.Gateway> gateways,
    bool entitlementBasedRouting, List<string> routes, List<string> excludedRoutes, SpaConfigWithMode? spaConfigWithMode)
{
    public string Name { get; } = name;
    /// <summary>
    /// Settable and nullable, although the constructor takes a non-null value.
    /// </summary>
    public string? ShortName { get; set; } = shortName;
    public string? Description { get; set; }
    public int EntitlementCount { get; set; }
    public string? AllocatedIpv4 { get; } = allocatedIpv4;
    public string? AllocatedIpv6 { get; } = allocatedIpv6;
    public List<Gateway.Types.Gateway> Gateways { get; } = gateways;
    public bool EntitlementBasedRouting { get; } = entitlementBasedRouting;
    public List<string> Routes { get; } = routes;
    public List<string> ExcludedRoutes { get; } = excludedRoutes;
    public SpaConfigWithMode? SpaConfigWithMode { get; } = spaConfigWithMode;
    /// <summary>
    /// Not serialized; SitesLogic.GetSites rewrites it from driver statuses and gateway connections
    /// on each call.
    /// </summary>
    [JsonIgnore] public SiteState State { get; set; }
}

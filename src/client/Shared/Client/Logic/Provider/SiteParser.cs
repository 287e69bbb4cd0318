/*
 * Converts an entitlement token's site and token info into a Site, paired with the given SPA
 * configuration.
 */
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using System.Linq;

namespace Shared.Client.Logic.Provider;

public static class SiteParser
{
    /// <summary>
    /// Missing route lists become empty arrays, while Gateways is enumerated directly and must be
    /// non-null. Each gateway's protocol enum is passed as its member name in lowercase, along with
    /// its name, host and weight.
    /// </summary>
    public static Site CreateSite(EntitlementToken entitlementToken, SpaConfigWithMode spaConfigWithMode)
    {
        var siteName = entitlementToken.SiteInfo.Name;
        var shortName = entitlementToken.SiteInfo.ShortName;
        var routes = entitlementToken.SiteInfo.Routes ?? [];
        var excludedRoutes = entitlementToken.SiteInfo.ExcludedRoutes ?? [];
        var ipv4Address = entitlementToken.TokenInfo.AllocatedIpv4;
        var ipv6Address = entitlementToken.TokenInfo.AllocatedIpv6;
        var gateways = entitlementToken.SiteInfo.Gateways
           .Select(gatewayInfo => new Components.Gateway.Types.Gateway(gatewayInfo.Name, gatewayInfo.Host, gatewayInfo.VpnProtocol.ToString().ToLower(), gatewayInfo.Weight))
           .ToList();
        return new Site(
            siteName,
            shortName,
            ipv4Address,
            ipv6Address,
            gateways,
            entitlementToken.SiteInfo.EntitlementBasedRouting,
            routes,
            excludedRoutes,
            spaConfigWithMode);
    }
}

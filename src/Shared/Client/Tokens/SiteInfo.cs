/*
 * A site as the 'site' claim of an entitlement token describes it: routes, gateways and single
 * packet authorization key. Routes, ExcludedRoutes, Description and the key have no initializer
 * and so start null.
 */
namespace Shared.Client.Tokens;

public class SiteInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string ShortName { get; set; } = "";
    public string? Description { get; set; }
    public List<string>? Routes { get; set; }
    public List<string>? ExcludedRoutes { get; set; }
    public List<GatewayInfo> Gateways { get; set; } = new();
    public bool EntitlementBasedRouting { get; set; }
    public string? SpaKey { get; set; }
    public string? SpaKeyName { get; set; }
    public int ApiVersion { get; set; }
}

/*
 * A site's name with its entitlements; the log string reads like "Site 'A': e1 (p1, p2), e2 ()".
 */
namespace Shared.Client.Tokens;

public class SiteEntitlements
{
    public string SiteName { get; set; } = "";
    public List<Entitlement> Entitlements { get; set; } = new();

    public string ToEntitlementLogString() =>
        $"Site '{SiteName}': {string.Join(", ", Entitlements.Select(e => $"{e.Name} ({string.Join(", ", e.PolicyNames)})"))}";
}

namespace Shared.Client.Tokens;

/// The Controller's signed grant of one site (a JWT); the raw token is forwarded to the site's gateways.
public class EntitlementToken
{
    public EntitlementToken(string raw, SiteInfo siteInfo, EntitlementTokenInfo tokenInfo, SiteEntitlements siteEntitlements)
    {
        Raw = raw;
        SiteInfo = siteInfo;
        TokenInfo = tokenInfo;
        SiteEntitlements = siteEntitlements;
    }

    public string Raw { get; }
    public SiteInfo SiteInfo { get; }
    public EntitlementTokenInfo TokenInfo { get; }
    public SiteEntitlements SiteEntitlements { get; }
}

/*
 * Holds the Controller's authorization answer as read from JSON: raw entitlement tokens, an
 * optional claims token, and policy and client settings. The parsed views are JsonIgnore, so only
 * the raw strings serialize.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// The Controller's answer to an authorization: one entitlement token a site, and the policy that comes with them.
public class AuthorizationData
{
    [JsonPropertyName("entitlementTokens")]
    public List<string> RawEntitlementTokens { get; set; } = new();

    /// <summary>
    /// Parsed on first read and cached, one EntitlementToken for each raw string in the same order;
    /// changing RawEntitlementTokens afterwards does not change it.
    /// </summary>
    [JsonIgnore]
    public List<EntitlementToken> Tokens => _tokens ??= RawEntitlementTokens.Select(TokenParser.ParseEntitlementToken).ToList();
    private List<EntitlementToken>? _tokens;

    [JsonIgnore]
    public IEnumerable<SiteEntitlements> SiteEntitlements => Tokens.Select(token => token.SiteEntitlements);

    [JsonPropertyName("claimsToken")]
    public string? RawClaimsToken { get; set; }

    /// <summary>
    /// Unlike Tokens, this is not cached: each read parses RawClaimsToken again, and it is null
    /// when the answer held no claims token.
    /// </summary>
    [JsonIgnore]
    public ClaimsToken? ClaimsToken => RawClaimsToken == null ? null : TokenParser.ParseClaimsToken(RawClaimsToken);

    public List<JsonObject> RingfenceRules { get; set; } = new();
    public string? ProxyAutoConfigUrl { get; set; }
    public bool ProxyAutoConfigPersist { get; set; }
    public string? TrustedNetworkCheckDnsSuffix { get; set; }
    public ControllerDefinedClientSettings? ClientSettings { get; set; }
    public ProfileSettingsContract? ProfileSettings { get; set; }
    public string? HelpUrl { get; set; }
    public string? MessageOfTheDay { get; set; }
    public string? ClientUpdateUrl { get; set; }
    public bool ForceClientUpdate { get; set; }
}

using Shared.Utility.Json;

namespace Shared.Client.Tokens;

/// The OIDC refresh token kept in secure storage, with the user it belongs to.
public class OidcRefreshToken
{
    /// <summary>
    /// Null when the stored entry names no user.
    /// </summary>
    public string? Username { get; set; }
    public string RefreshToken { get; set; } = "";

    /// Null when nothing is stored; throws FormatException on a malformed entry.
    public static OidcRefreshToken? CreateFromJson(string? json) => string.IsNullOrEmpty(json) ? null : json.ToObject<OidcRefreshToken>();
}

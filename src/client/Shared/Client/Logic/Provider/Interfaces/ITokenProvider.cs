using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

public delegate void ClaimsTokenUpdated(AuthenticationData? authenticationData);

public delegate void ClaimsTokenExpired();

public delegate void EntitlementTokensUpdated(AuthorizationData authorizationData);

/// Holds the session's tokens and tells who listens when they change.
public interface ITokenProvider
{
    ClaimsToken? ClaimsToken { get; set; }
    TokenValidity ClaimsTokenValidity { get; set; }
    TokenValidity EntitlementTokensValidity { get; set; }
    AuthenticationData? AuthenticationData { get; set; }
    AuthorizationData? AuthorizationData { get; set; }
    /// A gateway refused the claims token once: the Controller should be asked for a fresh one.
    bool ClaimsTokenRefreshRequested { get; set; }
    /// Logs a gateway asked for: (debug name, id, hostname, zip path) until they are uploaded.
    (string DebugName, string Id, string Hostname, string File)? SendLogs { get; set; }
    event ClaimsTokenUpdated OnClaimsTokenUpdated;
    event ClaimsTokenExpired OnClaimsTokenExpired;
    event EntitlementTokensUpdated OnEntitlementTokensUpdated;
    EntitlementToken? GetEntitlementToken(string site);
    /// Marks the token with this id as expiring (timeLeft seconds) or expired; false when no token has the id.
    bool UpdateTokenId(string tokenId, int timeLeft = 0);
    bool RefreshClaimsToken(string tokenId);
    void CleanUp();
}

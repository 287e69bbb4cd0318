/*
 * Stores the claims token, the authentication and authorization data and their validities, and
 * raises events as they change. Setting AuthenticationData sets ClaimsToken, which marks it Valid,
 * clears the refresh request and raises OnClaimsTokenUpdated. Setting AuthorizationData marks the
 * entitlement tokens Valid and raises OnEntitlementTokensUpdated. UpdateTokenId and
 * RefreshClaimsToken act only on ids that match a held token.
 */
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider;

public class TokenProvider : ITokenProvider
{
    private ClaimsToken? _claimsToken;
    private AuthorizationData? _authorizationData;
    private AuthenticationData? _authenticationData;
    /// <summary>
    /// Starts as Expired, so the first write of Expired raises no event.
    /// </summary>
    private TokenValidity _claimsTokenValidity = TokenValidity.Expired;

    public event ClaimsTokenUpdated OnClaimsTokenUpdated;
    public event ClaimsTokenExpired OnClaimsTokenExpired;
    public event EntitlementTokensUpdated OnEntitlementTokensUpdated;

    public ClaimsToken? ClaimsToken
    {
        get => _claimsToken;
        set
        {
            _claimsToken = value;
            // Setting null only clears the token; validity, the refresh flag and subscribers are
            // left alone.
            if (value == null) return;
            ClaimsTokenValidity = TokenValidity.Valid;
            ClaimsTokenRefreshRequested = false;
            OnClaimsTokenUpdated?.Invoke(AuthenticationData);
        }
    }

    public TokenValidity ClaimsTokenValidity
    {
        get => _claimsTokenValidity;
        set
        {
            // Raises OnClaimsTokenExpired only on a change into Expired, such as Expiring to
            // Expired; writing Expired again raises nothing.
            var expired = value == TokenValidity.Expired && _claimsTokenValidity != TokenValidity.Expired;
            _claimsTokenValidity = value;
            if (expired)
            {
                OnClaimsTokenExpired?.Invoke();
            }
        }
    }

    public TokenValidity EntitlementTokensValidity { get; set; } = TokenValidity.Expired;

    /// A sign-in's answer; its claims token becomes the current one.
    public AuthenticationData? AuthenticationData
    {
        get => _authenticationData;
        set
        {
            // The field is stored before ClaimsToken is set, so OnClaimsTokenUpdated passes the
            // new AuthenticationData.
            _authenticationData = value;
            if (value != null) ClaimsToken = value.ClaimsToken;
        }
    }

    public AuthorizationData? AuthorizationData
    {
        get => _authorizationData;
        set
        {
            _authorizationData = value;
            if (value == null) return;
            EntitlementTokensValidity = TokenValidity.Valid;
            OnEntitlementTokensUpdated?.Invoke(value);
        }
    }

    public bool ClaimsTokenRefreshRequested { get; set; }

    public (string DebugName, string Id, string Hostname, string File)? SendLogs { get; set; }

    /// The entitlement token of the site with this id or name.
    public EntitlementToken? GetEntitlementToken(string site)
    {
        // Returns the first token whose site id or site name equals the argument.
        return _authorizationData?.Tokens.Find(token => token.SiteInfo.Id == site || token.SiteInfo.Name == site);
    }

    public bool UpdateTokenId(string tokenId, int timeLeft = 0)
    {
        // A timeLeft of 30 gives Expiring; 0 or a negative value gives Expired. The claims token
        // is checked first, and one validity covers all entitlement tokens.
        var validity = timeLeft > 0 ? TokenValidity.Expiring : TokenValidity.Expired;
        if (_claimsToken?.Info.TokenId == tokenId)
        {
            Log.Info($"Claims token [{tokenId}] is {validity}.");
            ClaimsTokenValidity = validity;
            return true;
        }

        if (_authorizationData?.Tokens.Exists(token => token.TokenInfo.TokenId == tokenId) == true)
        {
            Log.Info($"Entitlement token [{tokenId}] is {validity}.");
            EntitlementTokensValidity = validity;
            return true;
        }

        Log.Info($"No token with id [{tokenId}].");
        return false;
    }

    public bool RefreshClaimsToken(string tokenId)
    {
        if (_claimsToken?.Info.TokenId != tokenId)
        {
            return false;
        }

        ClaimsTokenRefreshRequested = true;
        return true;
    }

    public void CleanUp()
    {
        // Writes the fields directly, so no event fires, not even OnClaimsTokenExpired, and
        // subscribers stay attached.
        _claimsToken = null;
        _authorizationData = null;
        _authenticationData = null;
        _claimsTokenValidity = TokenValidity.Expired;
        EntitlementTokensValidity = TokenValidity.Expired;
        ClaimsTokenRefreshRequested = false;
        SendLogs = null;
    }
}

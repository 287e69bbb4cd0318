/*
 * Holds an OpenID Connect provider's redirect URL, tokens and user name; only the ID token goes
 * into sign-in requests.
 */
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// Sign-in at an external OpenID Connect provider; its refresh token signs in again without the user.
public class OidcProvider : IdentityProvider
{
    public string? RedirectUrl { get; set; }
    public string? IdToken { get; set; }
    public string? RefreshToken { get; set; }
    public string? Username { get; set; }

    /// <summary>
    /// Only the ID token counts, so a provider holding just a refresh token reports false.
    /// </summary>
    public bool HasTokens => !string.IsNullOrEmpty(IdToken);

    public void UpdateDetails(ProviderNameObject providerNameObject)
    {
        Id = providerNameObject.Id;
        RedirectUrl = providerNameObject.RedirectUrl;
    }

    /// <summary>
    /// With includingCredentials false, the refresh token survives while the ID token is dropped.
    /// </summary>
    public override void DiscardToken(bool includingCredentials = true)
    {
        IdToken = null;
        if (includingCredentials)
        {
            RefreshToken = null;
        }
    }

    /// <summary>
    /// Lowercased invariantly, so "User" and "user" give the same key.
    /// </summary>
    public override string? CreateDistinguishedOnBoardingCookieKey() => Username?.ToLowerInvariant();

    public override void AddAuthentication(AuthenticationRequestContract request)
    {
        request.IdToken = IdToken;
    }
}

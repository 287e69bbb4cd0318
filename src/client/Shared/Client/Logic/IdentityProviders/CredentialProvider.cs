/*
 * An identity provider holding a username and password and copying both into authentication
 * requests.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders;

/// Username and password.
public class CredentialProvider : IdentityProvider, IRememberMe
{
    public Credentials Credentials { get; set; } = new();
    public bool RememberMe { get; set; }

    public override void DiscardToken(bool includingCredentials = true)
    {
        // Only the password is cleared; the username stays, so the on-boarding cookie key is still
        // derived from it.
        if (includingCredentials)
        {
            Credentials.Password = null;
        }
    }

    /// <summary>
    /// Lower-cased with invariant culture, so 'User' and 'user' give the same key; a null username
    /// gives null.
    /// </summary>
    public override string? CreateDistinguishedOnBoardingCookieKey() => Credentials.Username?.ToLowerInvariant();

    public override void AddAuthentication(AuthenticationRequestContract request)
    {
        request.Username = Credentials.Username;
        request.Password = Credentials.Password;
    }
}

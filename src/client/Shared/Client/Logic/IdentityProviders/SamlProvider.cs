using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// Sign-in at an external SAML identity provider, whose answer the client passes on.
public class SamlProvider : IdentityProvider
{
    public string? RedirectUrl { get; set; }
    public string? Token { get; set; }
    public string? Username { get; set; }

    public override void DiscardToken(bool includingCredentials = true)
    {
        Token = null;
    }

    public override string? CreateDistinguishedOnBoardingCookieKey() => Username?.ToLowerInvariant();

    public override void AddAuthentication(AuthenticationRequestContract request)
    {
        request.SamlResponse = Token;
    }
}

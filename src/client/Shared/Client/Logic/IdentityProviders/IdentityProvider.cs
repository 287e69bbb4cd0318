using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// A way of signing in that the Controller offers.
public abstract class IdentityProvider
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";

    /// Forgets the one-use token of the last sign-in and, when includingCredentials, what the user entered.
    public abstract void DiscardToken(bool includingCredentials = true);

    /// The user part of the on-boarding cookie's key; null when the user is not known yet.
    public abstract string? CreateDistinguishedOnBoardingCookieKey();

    /// Puts the provider's secret into a sign-in request.
    public abstract void AddAuthentication(AuthenticationRequestContract request);

    public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject contract)
    {
        IdentityProvider provider = contract.Type switch
        {
            "Saml" => new SamlProvider { RedirectUrl = contract.RedirectUrl },
            "Oidc" => new OidcProvider { RedirectUrl = contract.RedirectUrl },
            "Certificate" => new CertificateProvider(),
            "Credentials" or "Radius" => new CredentialProvider(),
            _ => throw new ArgumentException($"Unknown identity provider type '{contract.Type}'.")
        };
        provider.Id = contract.Id;
        provider.Name = contract.Name;
        return provider;
    }

    public override string ToString() => $"{GetType().Name} '{Name}'";
}

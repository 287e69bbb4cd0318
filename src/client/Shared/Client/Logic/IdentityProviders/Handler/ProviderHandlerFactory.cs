/*
 * Picks the browser sign-in handler for an identity provider: SAML and OIDC providers each get
 * their own handler, and the OIDC one also gets the secure storage and the CA certificate.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.IdentityProviders.Handler;

public class ProviderHandlerFactory(IActionCenter actionCenter, ISecureStorage secureStorage, ICertificateProvider certificateProvider)
{
    public ProviderHandler CreateProviderHandler(IdentityProvider provider, bool reauthentication)
    {
        // Any other provider type, such as a certificate or credential provider, throws
        // ArgumentException.
        return provider switch
        {
            SamlProvider saml => new SamlHandler(actionCenter, saml),
            OidcProvider oidc => new OidcHandler(actionCenter, oidc, secureStorage, certificateProvider.CaCertificate),
            _ => throw new ArgumentException($"{provider} signs in without a browser.")
        };
    }
}

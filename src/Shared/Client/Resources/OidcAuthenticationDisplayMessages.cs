/*
 * Supplies the OIDC sign-in failure text through I18NHelper's key lookup.
 */
namespace Shared.Client.Resources;

public class OidcAuthenticationDisplayMessages : AuthenticationDisplayMessages
{
    public override string AuthenticationFailed => I18NHelper.Localize("OidcAuthenticationFailed");
}

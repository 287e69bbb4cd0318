/*
 * Supplies the SAML sign-in failure text through I18NHelper's key lookup.
 */
namespace Shared.Client.Resources;

public class SamlAuthenticationDisplayMessages : AuthenticationDisplayMessages
{
    public override string AuthenticationFailed => I18NHelper.Localize("SamlAuthenticationFailed");
}

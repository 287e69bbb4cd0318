/*
 * Offers three ways to answer a password remedy: the typed password, data signed with the sign-in
 * certificate, or the SAML or OIDC provider's token. Each builds an EnterPasswordInfo from the
 * remedy's properties and passes it to the handler inside RespondWith, which runs in the
 * background. A handler error leaves the action waiting for another answer. Fail shows an error
 * without submitting anything.
 */
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// Asks the user to authenticate again: with the password, the sign-in certificate or the external provider's token.
/// The Controller answers with a new claims token.
public class EnterPasswordAction(RemedyEnterPassword remedy, IRemedyActionHandler remedyActionHandler, IdentityProvider identityProvider)
    : UserAction(remedy.ActionIdentifier, remedy.GroupId)
{
    public void Respond(string password)
    {
        // A blank password is refused before any request is made.
        if (Refuse(password)) return;
        Validate(new EnterPasswordInfo(remedy.RemedyProperties) { Password = password });
    }

    public void RespondWithCertificate(string? pin)
    {
        // Only a CertificateProvider that holds a SecureCertificate can sign; any other provider
        // fails at once.
        if (identityProvider is not CertificateProvider { SecureCertificate: { } certificate })
        {
            Fail(DisplayMessages.CertificateFailed);
            return;
        }

        // A null pin keeps the pin the certificate already has.
        certificate.Pin = pin ?? certificate.Pin;
        RespondWith(() =>
        {
            try
            {
                // Signs the remedy's claim suffix.
                var info = new EnterPasswordInfo(remedy.RemedyProperties) { SignedData = certificate.Sign(remedy.RemedyProperties.ClaimSuffix) };
                remedyActionHandler.ValidateEnterPassword(info, out var error);
                return error;
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                // A signing failure becomes the shown error instead of propagating.
                return new ErrorMessage(e.Message);
            }
        });
    }

    public void RespondWithExternalToken()
    {
        // A SAML token is tried first, then the OIDC id token.
        var token = (identityProvider as SamlProvider)?.Token ?? (identityProvider as OidcProvider)?.IdToken;
        if (token == null)
        {
            Fail(I18NHelper.Localize("SignInAgain"));
            return;
        }

        Validate(new EnterPasswordInfo(remedy.RemedyProperties) { SamlToken = token });
    }

    private void Validate(EnterPasswordInfo info)
    {
        RespondWith(() =>
        {
            // Only the error output decides the outcome: null completes the action.
            remedyActionHandler.ValidateEnterPassword(info, out var error);
            return error;
        });
    }

    /// <summary>
    /// Leaves State unchanged, so the action stays open for another answer.
    /// </summary>
    private void Fail(string message)
    {
        ErrorMessage = new ErrorMessage(message);
        Processing = false;
    }
}

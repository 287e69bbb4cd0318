using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.IdentityProviders.Handler;

/// SAML: the sign-in link goes to the UI that asked for it; the provider's answer is the token for the Controller.
public class SamlHandler(IActionCenter actionCenter, SamlProvider provider) : ProviderHandler
{
    public override bool RenewToken(System.Action onTokenReceived, Guid? liveAppInstance, bool switchUser, bool autoLoginOngoing)
    {
        _onTokenReceived = onTokenReceived;
        Retry(provider, liveAppInstance);
        return false;
    }

    private System.Action? _onTokenReceived;

    /// Sends the sign-in link again.
    public void Retry(SamlProvider samlProvider, Guid? liveAppInstance)
    {
        var link = StartCallback(samlProvider.RedirectUrl ?? throw new Exceptions.ErrorMessageException(Resources.DisplayMessages.SamlFailed), answer =>
        {
            samlProvider.Token = answer["token"];
            _onTokenReceived?.Invoke();
        });
        actionCenter.SendSamlLink(link, liveAppInstance);
    }
}

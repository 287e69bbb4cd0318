/*
 * Runs the certificate sign-in dialog. DefaultActionData fills the action with the device's
 * certificate names and the chosen or configured one. HandleInput answers each submission by
 * refreshing, asking for a PIN, or storing the certificate in the provider and signing in. A
 * failed sign-in drops the PIN and asks again.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Login.Handler;

/// Sign-in with a client certificate: the user chooses one of the device's certificates and gives its PIN.
public class ConnectCertificateLoginHandler(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi controllerLoginApi,
    LoginData loginData, CertificateProvider provider, IConfiguratorManager configuratorManager)
    : ConnectLoginHandler<CertificateLoginAction>(actionCenter, appSettings, controllerLoginApi, loginData, new CertificateAuthenticationDisplayMessages())
{
    /// <summary>
    /// The list last offered to the user; input is looked up here first, so a PIN copied in by
    /// DefaultActionData is kept.
    /// </summary>
    private List<SecureCertificate> _certificates = new();

    /// A configured certificate whose PIN is known signs in without asking.
    protected override bool CanAutoLogin(bool allowAutoLogin) =>
        allowAutoLogin && (provider.SecureCertificate ?? configuratorManager.GetAuthenticationCert()) != null;

    protected override void DefaultActionData(CertificateLoginAction action)
    {
        var configured = configuratorManager.GetAuthenticationCert();
        _certificates = configuratorManager.GetLocalComputerCertificates();
        action.Certificates = _certificates.Select(certificate => certificate.Name).ToList();
        var chosen = provider.SecureCertificate ?? configured;
        action.Thumbprint = chosen?.Name;
        // The chosen certificate's PIN is copied onto the listed entry with the same name, so a
        // known PIN carries over when the user picks that entry.
        _certificates.Find(certificate => certificate.Name == chosen?.Name)?.Pin = chosen?.Pin;
    }

    protected override void HandleInput(CertificateLoginAction action)
    {
        if (action.Refresh || action.CancelPin)
        {
            action.Refresh = action.CancelPin = action.PinRequired = false;
            DefaultActionData(action);
            RequestNewInput(action);
            return;
        }

        // Falls back to a freshly read list when the name is not in the offered one.
        var certificate = _certificates.Find(c => c.Name == action.Thumbprint)
            ?? configuratorManager.GetLocalComputerCertificates().Find(c => c.Name == action.Thumbprint);
        if (certificate == null)
        {
            action.ErrorMessage = new ErrorMessage(DisplayMessages.CertificateFailed);
            RequestNewInput(action);
            return;
        }

        // A newly entered PIN overrides the known one, and the action's copy is cleared so it does
        // not stay in the action.
        certificate.Pin = action.Pin ?? certificate.Pin;
        action.Pin = null;
        // A PIN is requested only when none is known and the certificate cannot be opened without
        // one.
        if (certificate.Pin == null && !certificate.OpensWithoutPin())
        {
            action.PinRequired = true;
            RequestNewInput(action);
            return;
        }

        provider.SecureCertificate = certificate;
        try
        {
            LoginOrOnBoard();
        }
        catch (ErrorMessageException e)
        {
            // The failed PIN is dropped, so the next attempt asks again unless the certificate
            // needs none.
            certificate.RemoveCertificatePin();
            action.PinRequired = !certificate.OpensWithoutPin();
            action.ErrorMessage = e.ErrorMessage;
            // During auto-login an I/O failure propagates to the caller instead of reopening the
            // dialog.
            if (AutoLoginOngoing && e is IOErrorMessageException) throw;
            RequestNewInput(action);
        }
    }

    protected override void HandleCancel(CertificateLoginAction action) => Finish(LoginState.Setup);

    protected override void RemoveErrorMessages(CertificateLoginAction action)
    {
    }
}

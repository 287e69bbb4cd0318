/*
 * Runs the username and password sign-in. DefaultActionData prefills the username and the remember
 * choice from the profile's stored credentials. HandleInput uses the stored credentials when the
 * action asks for them, and otherwise the typed ones. After a sign-in, the credentials are stored
 * or removed according to the Controller's keep-signed-in toggle and the user's choices, and
 * stored credentials that are rejected are removed.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler;

/// Username and password; remembered credentials sign in without asking.
public class ConnectCredentialsLoginHandler(IActionCenter actionCenter, AppSettings appSettings, IControllerLoginApi controllerLoginApi,
    LoginData loginData, CredentialProvider provider, ISecureStorage secureStorage, string profileId)
    : ConnectLoginHandler<AuthenticationLoginAction>(actionCenter, appSettings, controllerLoginApi, loginData, new AuthenticationDisplayMessages())
{
    protected override bool CanAutoLogin(bool allowAutoLogin) => allowAutoLogin && secureStorage.HasCredentials(profileId);

    protected override void DefaultActionData(AuthenticationLoginAction action)
    {
        var stored = secureStorage.FetchCredentials(profileId);
        action.Username = stored?.Username ?? provider.Credentials.Username;
        // Stored credentials count only when they are present and not empty.
        action.UseStoredCredentials = stored != null && !stored.IsNullOrEmpty();
        action.RememberMe = provider.RememberMe || action.UseStoredCredentials;
    }

    protected override void HandleInput(AuthenticationLoginAction action)
    {
        var stored = action.UseStoredCredentials ? secureStorage.FetchCredentials(profileId) : null;
        var credentials = stored ?? new Credentials { Username = action.Username, Password = action.Password };
        // The typed password is cleared from the action before the attempt.
        action.Password = null;
        if (credentials.IsNullOrEmpty())
        {
            action.ErrorMessage = new ErrorMessage(I18NHelper.Localize("EmptyAnswer"));
            RequestNewInput(action);
            return;
        }

        provider.Credentials = credentials;
        provider.RememberMe = action.RememberMe;
        try
        {
            // A false result ends here without touching the stored credentials.
            if (!LoginOrOnBoard()) return;
            // Enabled always stores and Disabled always removes; RemoteDefault follows Remember me
            // or the KeepCredentials setting, so RemoteDefault with Remember me off and
            // KeepCredentials on stores.
            if (LoginData.ForceKeepMeSignedIn == Toggle.Enabled
                || LoginData.ForceKeepMeSignedIn != Toggle.Disabled && (action.RememberMe || AppSettings.KeepCredentials))
            {
                secureStorage.StoreCredentials(credentials, profileId);
            }
            else
            {
                secureStorage.RemoveCredentials(profileId);
            }
        }
        catch (ErrorMessageException e)
        {
            Log.Info($"Sign-in with credentials failed: {e.Message}");
            action.ErrorMessage = e.ErrorMessage;
            // Stored credentials are dropped only for non-I/O errors, so a network failure does
            // not erase them.
            if (stored != null && e is not IOErrorMessageException)
            {
                secureStorage.RemoveCredentials(profileId);
                action.UseStoredCredentials = false;
            }

            // During auto-login an I/O failure is rethrown to the caller instead of reopening the
            // dialog.
            if (AutoLoginOngoing && e is IOErrorMessageException) throw;
            RequestNewInput(action);
        }
    }

    protected override void HandleCancel(AuthenticationLoginAction action) => Finish(LoginState.Setup);

    protected override void RemoveErrorMessages(AuthenticationLoginAction action)
    {
    }
}

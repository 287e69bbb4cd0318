using System;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower;

//
// This class handles all calls from the UI through StreamJsonRpc
// The return types are just to convert from C# to JSON:RPC
// There is no actual need for any return values
// The return types cannot be of primitive type, i.e. bool, they must be wrapped in an object
//
// The return types must be of an object type, and the property names will 
// be converted to camelCase by StreamJsonRPC before called from the UI,
// i.e. SomeThing => someThing
public class EmpowerRpcService
{
    /// <summary>
    /// All flags and the instance id are fixed for the lifetime of this connection. The guards are
    /// decided per connection, not per call.
    /// </summary>
    public EmpowerRpcService(StatusProvider statusProvider,
        EmpowerIncomingContractLogic incomingContractLogic, bool isMainConnection, bool isWeb, Guid liveAppInstance)
    {
        _statusProvider = statusProvider;
        _incomingContractLogic = incomingContractLogic;
        _isMainConnection = isMainConnection;
        _isWeb = isWeb;
        _liveAppInstance = liveAppInstance;
    }

    /// <summary>
    /// The RPC method names are camelCase because StreamJsonRpc binds by name. Renaming a public
    /// method breaks the matching UI call.
    /// </summary>
    public void ready(bool autoLogin = true, string? storedSettingsBlob = null)
    {
        _statusProvider.Ready(new()
        {
            AutoLogin = autoLogin,
            StoredSettingsBlob = storedSettingsBlob
        });
        // This goes by the app settings' client type, not by this connection's _isWeb flag. For a
        // web client it clears any pending login error on every ready call, after Ready has run.
        // The contract response is discarded because ready returns nothing to the UI.
        if (_statusProvider.AppSettings.ClientType == ClientType.Web)
        {
            _incomingContractLogic.ContractResponse<RespondGenericContract>(
                new RemoveLoginErrorContractLogic(new RespondGenericContract()));
        }
    }

    // set profile name to be used
    public object setProfile(string profile)
    {
        Log.Debug($"setProfile to '{profile}'");
        // Guards run after the debug log, so rejected calls still leave a log line. When they
        // throw, no contract logic is created.
        OnlyAllowMainConnection();

        return _incomingContractLogic.ContractResponse<SetProfileContract>(
            new SetProfileContractLogic(new SetProfileContract
            {
                Profile = profile
            }));
    }

    public object removeProfile(string profile)
    {
        Log.Debug($"removeProfile '{profile}'");
        OnlyAllowMainConnection();
        // OnlyAllowMainConnection runs first. A secondary desktop connection gets the "main
        // connection" error, and a web connection gets "Not allowed".
        NotAllowedOnWeb();

        return _incomingContractLogic.ContractResponse<SetProfileContract>(
            new RemoveProfileContractLogic(new SetProfileContract
            {
                Profile = profile
            }));
    }

    // set autostart/autoconnect/unattended
    public object setAutoStart(bool autoStart)
    {
        Log.Debug($"SetAutoStart to '{autoStart}'");
        OnlyAllowMainConnection();
        NotAllowedOnWeb();

        return _incomingContractLogic.ContractResponse<SetAutoStartContract>(
            new SetAutoStartContractLogic(new SetAutoStartContract
            {
                AutoStart = autoStart
            }));
    }

    // set autosaml/browser-less login
    public object setAutoSaml(bool autoSaml)
    {
        Log.Debug($"SetAutoSaml to '{autoSaml}'");
        OnlyAllowMainConnection();

        return _incomingContractLogic.ContractResponse<SetAutoSamlContract>(
            new SetAutoSamlContractLogic(new SetAutoSamlContract
            {
                AutoSaml = autoSaml
            }));
    }

    public object setKeepCredentials(bool enabled)
    {
        Log.Debug($"SetKeepCredentials to '{enabled}'");
        OnlyAllowMainConnection();

        return _incomingContractLogic.ContractResponse<SetKeepCredentialsContract>(
            new SetKeepCredentialsContractLogic(new SetKeepCredentialsContract
            {
                KeepCredentials = enabled
            }));
    }

    public object setPinCaching(bool pinCaching)
    {
        Log.Debug($"SetPinCaching to '{pinCaching}'");
        OnlyAllowMainConnection();
        NotAllowedOnWeb();

        return _incomingContractLogic.ContractResponse<SetPinCachingContract>(
            new SetPinCachingContractLogic(new SetPinCachingContract
            {
                PinCaching = pinCaching
            }));
    }

    public object verifyUserApproval(string? a = null)
    {
        Log.Debug("VerifyUserApproval" );
        OnlyAllowMainConnection();

        // The optional argument is ignored. The contract is sent without any data from the UI.
        return _incomingContractLogic.ContractResponse<VerifyUserApprovalContract>(
            new VerifyUserApprovalContractLogic(new VerifyUserApprovalContract()));
    }

    // Returns applianceUrl, expected values: empty '' or secure/https only
    public object setProvidedUrl(string url)
    {
        Log.Debug("SetProvidedUrl with '" + url + "'");
        OnlyAllowMainConnection();
        NotAllowedOnWeb();

        // This shares the logic with setMimeUrl but leaves AutoLogin at its default.
        return _incomingContractLogic.ContractResponse<UrlContract>(
            new SetMimeUrlContractLogic(new UrlContract
            {
                Url = url
            }));
    }

    public object validateUrl(string url)
    {
        Log.Debug("ValidateUrl with '" + url + "'" ); 
        OnlyAllowMainConnection();
        NotAllowedOnWeb();

        return _incomingContractLogic.ContractResponse<UrlContract>(
            new ValidateUrlContractLogic(new UrlContract()
            {
                Url = url
            }));
    }

    // Returns applianceUrl, expected values: empty '' or secure/https only
    public object setMimeUrl(string url, bool autoLogin) // url, and login status
    {
        Log.Debug($"SetMimeUrl with '{url}', autoLogin: {autoLogin}");
        OnlyAllowMainConnection();
        NotAllowedOnWeb();

        return _incomingContractLogic.ContractResponse<UrlContract>(
            new SetMimeUrlContractLogic(new UrlContract
            {
                Url = url,
                AutoLogin = autoLogin
            }));
    }

    // Set locale from Qt UI
    public object setLocale(string locale)
    {
        Log.Debug("setLocale to '" + locale + "'");

        return _incomingContractLogic.ContractResponse<SetLocaleContract>(
            new SetLocaleContractLogic(new SetLocaleContract
            {
                Locale = locale
            }));
    }

    // Receive entered username & password from Qt UI
    public object loginCredentials(string username, string password, bool rememberMe = false, bool useStoredCredentials = false)
    {
        // Only the username is logged; the password goes into the contract but never into the log.
        // PINs and thumbprints in the methods below are kept out of the log the same way.
        Log.Debug("LoginCredentials with username '" + username + "'");
        OnlyAllowMainConnection();

        return _incomingContractLogic.ContractResponse<LoginCredentialsContract>(
            new LoginCredentialsContractLogic(new LoginCredentialsContract
            {
                Username = username,
                Password = password,
                RememberMe = rememberMe,
                UseStoredCredentials = useStoredCredentials
            }));
    }

    /// <summary>
    /// The parameter is unused, but the Qt UI sends a single [null] argument. StreamJsonRpc matches
    /// methods by argument count, so removing the optional parameter would stop that call from
    /// binding. The same applies to every other "string? a = null" method.
    /// </summary>
    public object loginSaml(string? a = null)
    {
        Log.Debug("LoginSaml"); // No good parameters, Qt UI sends [null]
        OnlyAllowMainConnection();

        return _incomingContractLogic.ContractResponse<LoginSamlContract>(
            new LoginSamlContractLogic(new LoginSamlContract{
                LiveAppInstance = _liveAppInstance
            }));
    }

    public object switchUserExternal(string? a = null)
    {
        Log.Debug("SwitchUserExternal"); // No good parameters, Qt UI sends [null]
        OnlyAllowMainConnection();

        // This differs from loginSaml only by SwitchUser. Both pass this connection's live app
        // instance id with the request.
        return _incomingContractLogic.ContractResponse<LoginSamlContract>(
            new LoginSamlContractLogic(new LoginSamlContract
            {
                SwitchUser = true, 
                LiveAppInstance = _liveAppInstance
            }));
    }

    // Loginmethod certificate and choosing certificate
    public object loginCertificate(string thumbprint)
    {
        Log.Debug("LoginCertificate");
        OnlyAllowMainConnection();

        return _incomingContractLogic.ContractResponse<LoginCertificateContract>(
            new LoginCertificateContractLogic(new LoginCertificateContract
            {
                Thumbprint = thumbprint
            }));
    }

    // Pin for login certificate
    public object loginCertificatePin(string pin)
    {
        Log.Debug("LoginCertificatePin");
        OnlyAllowMainConnection();

        return _incomingContractLogic.ContractResponse<LoginCertificateContract>(
            new LoginCertificatePinContractLogic(new LoginCertificateContract
            {
                Pin = pin
            }));
    }

    // Cancel Pin for login certificate
    public object loginCertificatePinCancel(string? a = null)
    {
        Log.Debug("LoginCertificatePinCancel"); // No good parameters, Qt UI sends [null]
        OnlyAllowMainConnection();

        // This uses the same logic as loginCertificatePin. Cancelling is signalled only by
        // CancelPin, with Pin left unset.
        return _incomingContractLogic.ContractResponse<LoginCertificateContract>(
            new LoginCertificatePinContractLogic(new LoginCertificateContract
            {
                CancelPin = true
            }));
    }

    // Refresh in loginCertificate
    public object loginCertificateRefresh(string? a = null)
    {
        Log.Debug("loginCertificateRefresh"); // No good parameters, Qt UI sends [null]
        OnlyAllowMainConnection();

        return _incomingContractLogic.ContractResponse<LoginCertificateContract>(
            new LoginCertificateRefreshLogic(new LoginCertificateContract
            {
                Refresh = true
            }));
    }

    // Enter MfaCode
    public object loginMfaCode(string pin)
    {
        Log.Debug("LoginMfaCode");
        OnlyAllowMainConnection();

        return _incomingContractLogic.ContractResponse<LoginMfaCodeContract>(
            new LoginMfaCodeContractLogic(new LoginMfaCodeContract
            {
                Pin = pin
            }));
    }

    // Start Fido2 Flow
    public object loginMfaFido2(string? a = null)
    {
        Log.Debug("LoginMfaFido2"); // No good parameters, Qt UI sends [null]
        OnlyAllowMainConnection();

        // EmptyContract is used where the call carries no data; only the logic type decides what
        // happens.
        return _incomingContractLogic.ContractResponse<EmptyContract>(
            new LoginMfaFido2ContractLogic(new EmptyContract()));

    }

    // Answer the Fido2 registration prompt
    public object loginMfaFido2Pin(string pin)
    {
        Log.Debug("LoginMFaFido2Pin");
        OnlyAllowMainConnection();

        return _incomingContractLogic.ContractResponse<LoginMfaCodeContract>(
            new LoginMfaFido2PinContractLogic(new LoginMfaCodeContract
            {
                Pin = pin
            }));
    }

    // Check for MFA Push Notification Approval
    public object loginMfaPush(string? a = null)
    {
        Log.Debug("LoginMfaPush"); // No good parameters, Qt UI sends [null]
        OnlyAllowMainConnection();

        return _incomingContractLogic.ContractResponse<EmptyContract>(
            new LoginMfaPushContractLogic(new EmptyContract()));
    }

    public object removeLoginError(string? a = null)
    {
        Log.Debug("removeLoginError"); // Clear error in UI (pre login)
        OnlyAllowMainConnection();

        return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RemoveLoginErrorContractLogic(
            new RespondGenericContract()));
    }

    public object abortProfileSelection(string? a = null)
    {
        Log.Debug("AbortProfileSelection"); // abort any ongoing profile selection
        OnlyAllowMainConnection();

        return _incomingContractLogic.ContractResponse<EmptyContract>(new AbortProfileSelectionContractLogic(
            new EmptyContract()));
    }

    public object cancelAutoLogin(string? a = null)
    {
        Log.Debug("CancelAutoLogin");
        OnlyAllowMainConnection();

        return _incomingContractLogic.ContractResponse<EmptyContract>(new CancelAutoLoginContractLogic(
            new EmptyContract()));
    }

    public object cancelLogin(string? a = null)
    {
        Log.Debug("CancelLogin"); // Cancel whatever login is in process
        OnlyAllowMainConnection();

        return _incomingContractLogic.ContractResponse<EmptyContract>(new CancelLoginContractLogic(
            new EmptyContract()));
    }

    public void logout(string? a = null)
    {
        Log.Debug("Logout");
        OnlyAllowMainConnection();

        // false here versus true in quit is the only difference between logging out and quitting
        // through the contract logic.
        _incomingContractLogic.Logout(false);
    }

    public void suspend(string? a = null)
    {
        Log.Debug("Suspend"); // signaled by Qt UI when internet connectivity is lost/Portal session invalidated
        // Suspend and resume are not limited to the main connection. Any desktop connection may
        // call them, but web may not.
        NotAllowedOnWeb();

        _incomingContractLogic.Suspend();
    }

    public void resume(string? a = null)
    {
        Log.Debug("Resume"); // signaled by Qt UI when internet connectivity is back/Portal available again

        NotAllowedOnWeb();
        _incomingContractLogic.Resume();
    }

    public void quit(string? a = null)
    {
        Log.Info( "Quit request received from UI."); // Qt UI User clicked Quit, need to exit the Shared client
        OnlyAllowMainConnection();
        NotAllowedOnWeb();

        // Quit is limited to the main desktop connection; web and secondary connections cannot end
        // the client.
        _incomingContractLogic.Logout(true);
    }

    // Called when the Motd window is displayed contains the id of the motd in the request
    public object respondMotd(string id)
    {
        Log.Debug("respondMotd with id: " + id);
        // The respond* methods below have no guard, so any connection, including web and secondary
        // ones, can answer a prompt by id.
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondMotdContractLogic
            (new RespondGenericContract{Id = id}));
    }
    
    // Called when the Unsupported Shortcut window is displayed contains the id in the request
    public object respondUnsupportedShortcut(string id)
    {
        Log.Debug("respondUnsupportedShortcut with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondUnsupportedShortcutContractLogic
            (new RespondGenericContract{Id = id}));
    }
    
    // User action that has links and popup and model
    public object activateUserAction(string id)
    {
        Log.Debug("activateUserAction with id: " + id); // Contains the id of the action
        return _incomingContractLogic.ContractResponse<UserActionContract>(new ActivateActionContractLogic
            (new UserActionContract{Id = id}));
    }

    // List of user actions that should not be displayed...
    public object deactivateUserAction(string id)
    {
        Log.Debug("deactivateUserAction with id: " + id); // Contains the id of the action
        return _incomingContractLogic.ContractResponse<UserActionContract>(new DeactivateActionContractLogic
            (new UserActionContract{Id = id}));
    }

    // Called when the UI receives a Message to respond with an id and a signal to display
    public object respondMessage(string id)
    {
        Log.Debug("RespondMessage with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondMessageContractLogic
            (new RespondGenericContract{Id = id}));
    }

    // Called when the UI receives a reason to respond with an id and a signal to display
    public object respondReason(string id, string reason)
    {
        Log.Debug("RespondReason with id:" + id + " and reason: " + reason);
        return _incomingContractLogic.ContractResponse<RespondReasonContract>(new RespondReasonContractLogic
            (new RespondReasonContract{Id = id, Reason = reason}));
    }

    public object respondRenewCredentials(string id, string password)
    {
        Log.Debug("RespondRenewCredentials with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondCredentialsContract>(new RespondRenewCredentialsContractLogic
            (new RespondCredentialsContract{Id = id, Password = password}));
    }

    public object respondRenewCertificate(string id)
    {
        Log.Debug("RespondRenewCertificate with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondRenewCertificateContractLogic
            (new RespondGenericContract{Id = id}));
    }

    public object respondRenewCertificatePin(string id, string pin)
    {
        Log.Debug("RespondRenewCertificatePin with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondCertificatePinContract>(new RespondRenewCertificatePinContractLogic
            (new RespondCertificatePinContract{Id = id, Pin = pin}));
    }
    
    public object respondRenewExternal(string id)
    {
        Log.Debug("RespondRenewExternal with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondRenewExternalContractLogic
            (new RespondGenericContract{Id = id}));
    }

    // Receive entered pin login for MFA
    public object respondMfaCode(string id, string pin)
    {
        Log.Debug("RespondMfaCode with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondMfaContract>(new RespondMfaContractLogic
            (new RespondMfaContract{Id = id, Pin = pin}));
    }

    // Answer the Fido2 prompt
    public object respondMfaFido2(string id)
    {
        Log.Debug("RespondMfaFido2 with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondMfaFido2ContractLogic(new RespondGenericContract
            {
                Id = id
            }));
    }

    // Answer the Fido2 registration prompt
    public object respondMfaFido2Pin(string id, string pin)
    {
        Log.Debug("RespondMfaFido2Pin with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondMfaContract>(
            new RespondMfaFido2PinContractLogic(new RespondMfaContract
                {
                    Id = id,
                    Pin = pin
                }
            )
        );
    }

    // Answer the mfa push notification approval
    public object respondMfaPush(string id)
    {
        Log.Debug("RespondMfaPush with id: " + id);
        return _incomingContractLogic.ContractResponse<UserActionContract>(
            new RespondMfaPushContractLogic(new UserActionContract
                {Id = id}));
    }

    // Answer the password is needed
    public object respondEnterPassword(string id, string password)
    {
        Log.Debug("respondEnterPassword with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondCredentialsContract>(
            new RespondEnterPasswordContractLogic(new RespondCredentialsContract
            {
                Id = id,
                Password = password
            }));
    }

    // Answer the password is needed, using Client Certificate
    public object respondEnterPasswordCertificate(string id)
    {
        Log.Debug("respondEnterPasswordCertificate with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondEnterPasswordCertificateContractLogic(new RespondGenericContract
            {
                Id = id
            }));
    }

    /// <summary>
    /// This overload is picked over the single-argument one by argument count. A call with id alone
    /// goes to the certificate logic, and a call with id and pin goes to the pin logic.
    /// </summary>
    public object respondEnterPasswordCertificate(string id, string pin)
    {
        Log.Debug("respondEnterPasswordCertificate with id: " + id);
        return _incomingContractLogic.ContractResponse<RespondCertificatePinContract>(
            new RespondEnterPasswordCertificatePinContractLogic(new RespondCertificatePinContract
            {
                Id = id,
                Pin = pin
            }));
    }

    // Answer the password is needed, using SAML Login
    public object respondEnterPasswordExternal(string id)
    {
        Log.Debug("respondEnterPasswordExternal with id:" + id);
        return _incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondEnterPasswordExternalContractLogic(new RespondGenericContract
            {
                Id = id
            }));
    }

    // Select "Quit" when client update is available in the UI
    public object respondClientUpdate(string id)
    {
        Log.Debug("respondClientUpdate with id: " + id); // Contains id of update required
        OnlyAllowMainConnection();

        return _incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondClientUpdateContractLogic(new RespondGenericContract {Id = id}));
    }

    // Select "default action" when profile configuration update is available in the UI
    public object respondProfileConfigurationUpdate(string id)
    {
        Log.Debug("respondProfileConfigurationUpdate");
        OnlyAllowMainConnection();

        return _incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondProfileConfigurationUpdateContractLogic(new RespondGenericContract {Id = id}));
    }

    // Select "Logout" when profile configuration update is available in the UI
    public object triggerUserActionBack(string id)
    {
        Log.Debug("respondUserActionBack");
        OnlyAllowMainConnection();

        return _incomingContractLogic.ContractResponse<RespondGenericContract>(
            new RespondUserActionBackLogic(new RespondGenericContract {Id = id}));
    }
    
    // Universal acknowledge return call, sent from UI when the action was triggered
    public object appTriggered(string id)
    {
        Log.Debug("appTriggered with id: " + id); // Contains the id of the app triggered
        return _incomingContractLogic.ContractResponse<AppTriggeredContract>(
            new AppTriggeredContractLogic(new AppTriggeredContract {Id = id}));
    }
    
    // Universal acknowledge return call, sent from UI when the action was canceled
    public object appCancelled(string? id = null)
    {
        // id may be null. String concatenation writes null as empty, so the log then ends after
        // "id: ".
        Log.Debug("respondAppCancelled with id: " + id); // Contains the id of the app triggered
        return _incomingContractLogic.ContractResponse<AppCancelledContract>(
            new AppCancelledContractLogic(new AppCancelledContract {Id = id}));
    }

    // Let the client collect logs from memory including a bunch of information
    public string saveLogs(string? a = null)
    {
        Log.Debug("saveLogs");
        // This returns the result of SaveLogs directly rather than going through the contract
        // logic.
        return _statusProvider.SaveLogs();
    }
    
    // Request entitlement information has changed for current user
    public object getEntitlements(string? a = null)
    {
        Log.Debug("getEntitlements");
        return _incomingContractLogic.ContractResponse<EmptyContract>(
            new GetEntitlementsContractLogic(new EmptyContract()));
    }

    public object systemInformation(string locale, string os, string deviceId, BrowserInformation browser, string host)
    {
        // The browser and host values are passed on but not logged.
        Log.Debug($"systemInformation with locale {locale}, os {os}, deviceId {deviceId}");
        return _incomingContractLogic.ContractResponse<SetSystemInformationContract>(new SetSystemInformationContractLogic(
            new SetSystemInformationContract
            {
                Locale = locale,
                Os = os,
                DeviceId = deviceId,
                Browser = browser,
                Host = host
            }));
    }

    // Called from the mac UI when the portal introduction banner is shown
    public void portalBannerShown()
    {
        Log.Debug("Portal introduction banner has been shown");
       _statusProvider.PortalIntroductionShown();
    }
    
    public void setNoIntroMessage()
    {
        Log.Debug("setNoIntroMessage received");
       // Always passes true; nothing in this class clears the flag again.
       _statusProvider.SetNoIntroMessage(true);
    }

    public void reloadWebProfiles()
    {
        // This is not guarded, so any connection can trigger a profile reload.
        Log.Warn("reloadWebProfiles: Should only be used for debug. If you're seeing this, something is wrong.");
        _statusProvider.ReloadWebProfiles();
    }
    
    /// <summary>
    /// Throwing LocalRpcException turns the call into a JSON-RPC error response with the given
    /// code. The method never returns normally for web connections.
    /// </summary>
    private void NotAllowedOnWeb()
    {
        if (!_isWeb)
            return;
        Log.Warn("Web Client attempted an API that is not allowed.");
        throw new LocalRpcException("Not allowed") { ErrorCode = -10 };
    }
    
    /// <summary>
    /// Only allow access to these methods from:<br/>
    /// - Main connection where it launches the client<br/>
    /// - Launching Electron app<br/>
    /// </summary>
    private void OnlyAllowMainConnection()
    {
        // Web connections pass this check. Methods that call both guards therefore admit only a
        // main, non-web connection: web fails NotAllowedOnWeb and a secondary desktop connection
        // fails here. Both guards throw with error code -10, so the UI can tell them apart only by
        // the message.
        if (_isMainConnection || _isWeb)
            return;


        Log.Warn("API requires main connection");
        throw new LocalRpcException("API can only be called from main connection") { ErrorCode = -10 };
    }

    /// <summary>
    /// These are set once in the constructor and never reassigned.
    /// </summary>
    private readonly StatusProvider _statusProvider;
    private readonly EmpowerIncomingContractLogic _incomingContractLogic;
    private readonly bool _isMainConnection;
    private readonly bool _isWeb;
    private readonly Guid _liveAppInstance;

}

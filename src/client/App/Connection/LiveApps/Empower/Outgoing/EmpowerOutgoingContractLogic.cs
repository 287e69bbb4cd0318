/*
 * Turns events from the status provider into messages for one UI instance. The constructor
 * subscribes five handlers, and Dispose must run to unsubscribe them. State and pending-action
 * changes both rebuild a full JSON snapshot of connection, profiles, actions, sites, settings and
 * shortcuts. That snapshot is sent only when its serialized text differs from the last one sent.
 * Stored settings and web links are forwarded as they come. SAML links are forwarded only when
 * they are addressed to no instance or to this one.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Utility.Json;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing;

/// Sends the UI the model whenever it changes, the stored settings, the web links, and the SAML links this UI asked for.
public class EmpowerOutgoingContractLogic : IDisposable
{
    private readonly StatusProvider _statusProvider;
    private readonly EmpowerContractSender _sender;
    private readonly Guid _liveAppInstance;
    private readonly object _lock = new();
    /// <summary>
    /// Serialized text of the last model sent. It starts empty, so the first snapshot, which is at
    /// least "{}", is always sent.
    /// </summary>
    private string _lastModel = "";

    public EmpowerOutgoingContractLogic(StatusProvider statusProvider, EmpowerContractSender sender, Guid liveAppInstance)
    {
        _statusProvider = statusProvider;
        _sender = sender;
        _liveAppInstance = liveAppInstance;
        // Two events lead to the same rebuild, so either change produces one full snapshot rather
        // than a partial update.
        _statusProvider.OnSendCurrentState += SendModel;
        _statusProvider.OnPendingConsumerActionsUpdated += SendModel;
        _statusProvider.OnSendStoredSettings += SendStoredSettings;
        _statusProvider.OnSendWeblink += SendWeblink;
        _statusProvider.OnSendSamlLink += SendSamlLink;
    }

    /// <summary>
    /// Removes the same five handlers the constructor added. Until this runs, the provider keeps
    /// this object reachable and keeps sending through it.
    /// </summary>
    public void Dispose()
    {
        _statusProvider.OnSendCurrentState -= SendModel;
        _statusProvider.OnPendingConsumerActionsUpdated -= SendModel;
        _statusProvider.OnSendStoredSettings -= SendStoredSettings;
        _statusProvider.OnSendWeblink -= SendWeblink;
        _statusProvider.OnSendSamlLink -= SendSamlLink;
    }

    /// <summary>
    /// The model is built and serialized outside the lock. Only the check and the update of
    /// _lastModel are done under it, so two equal snapshots in a row send once.
    /// </summary>
    private void SendModel()
    {
        var model = Model();
        var json = model.ToJsonString();
        lock (_lock)
        {
            if (json == _lastModel) return;
            _lastModel = json;
        }

        // The JsonObject becomes a dictionary whose values are the JsonNode children, boxed as
        // object, for the contract.
        _sender.SendSetModel(new SetModelContract { Model = model.ToDictionary(pair => pair.Key, pair => (object?)pair.Value) });
    }

    private void SendStoredSettings(string blob) => _sender.SendStoredSettings(new StoredSettingsContract { StoredSettingsBlob = blob });

    private void SendWeblink(string url) => _sender.SendWeblink(new WeblinkContract { Url = url });

    private void SendSamlLink(string url, Guid? liveAppInstance)
    {
        // A null instance means the link is meant for every UI. Any other instance that is not
        // this one is dropped silently.
        if (liveAppInstance == null || liveAppInstance == _liveAppInstance)
        {
            _sender.SendSamlLink(new WeblinkContract { Url = url });
        }
    }

    /// <summary>
    /// Enums are sent as their ToString names and URIs as strings, so the UI gets plain JSON
    /// values. The sequences are left lazy and are enumerated by the serializer in Node.
    /// </summary>
    private JsonObject Model()
    {
        var status = _statusProvider;
        var setup = status.AppSettings.Setup;
        var details = status.SessionDetailsHandler.SessionDetails;
        var settings = status.AppSettings;
        return Node(new
        {
            status = status.ConnectionStatus.ToString(),
            suspended = status.Suspended,
            profiles = setup.Profiles.Select(p => new { id = p.Id, name = p.Name, url = p.ControllerUrl.ToString(), provider = p.IdentityProvider.Name }),
            selectedProfile = setup.SelectedProfile?.Id,
            actions = status.GetPendingConsumerActions().Select(ActionModel),
            sites = details.Sites.Select(s => new { name = s.Name, shortName = s.ShortName, description = s.Description, state = s.State.ToString(), entitlementCount = s.EntitlementCount }),
            settings = new { autoStart = settings.AutoStart, autoSaml = settings.AutoSaml, keepCredentials = settings.KeepCredentials, pinCaching = settings.PinCaching, noIntroMessage = settings.NoIntroMessage },
            clientSettings = UiControllerSettingsContract.FromControllerSettings(status.ClientSettings),
            appShortcuts = status.AppShortcutStore.Shortcuts.Select(a => new { id = a.Id, name = a.DisplayName, site = a.SiteName, url = a.Data.Uri }),
            helpUrl = status.HelpUrl,
            sessionDetails = new { username = details.Username, portalBannerShown = details.PortalBannerShown, unreachableSites = details.UnreachableSites, suspendedByPolicy = details.SuspendedByPolicy }
        });
    }

    /// What the UI shows of an action; the secrets the user typed stay out.
    private static JsonObject ActionModel(IAction action)
    {
        // "type" is the runtime class name, such as "OtpAction", so the UI can tell actions apart
        // without a separate discriminator.
        var model = Node(new { type = action.GetType().Name, state = action.State.ToString() });
        // The first matching case wins. Any action type not listed adds no extra fields.
        var details = action switch
        {
            AuthenticationLoginAction a => Node(new { a.Username, a.RememberMe, a.UseStoredCredentials }),
            ExternalLoginAction a => Node(new { a.Provider, a.Username, a.LoginInProgress }),
            CertificateLoginAction a => Node(new { a.Certificates, a.Thumbprint, a.PinRequired }),
            OtpLoginAction a => Node(new { a.Message, a.Push, a.Fido2 }),
            PasswordWarningAction a => Node(new { a.Expires }),
            OtpAction a => Node(new { a.Push }),
            NewClientUpdateAction a => Node(new { updateState = a.Result.State.ToString() }),
            _ => new JsonObject()
        };
        // Fields shared by a base kind of action. An action that matches neither case adds only
        // type, state and its details.
        var common = action switch
        {
            UserAction u => Node(new { u.Id, u.Message, u.DisplayName, u.ShowFullscreen, u.Dismissable, u.NotSupported, u.Active, u.Processing, error = u.ErrorMessage?.Message }),
            LoginAction l => Node(new { l.Processing, l.AutoLoginOngoing, error = l.ErrorMessage?.Message, logoutError = l.LogoutErrorMessage?.Message }),
            _ => new JsonObject()
        };
        // Common fields are written first and details second, so a details key overwrites a common
        // key with the same name, and both overwrite type or state. DeepClone is needed because a
        // JsonNode can belong to only one parent, and these nodes still belong to common or
        // details.
        foreach (var (key, value) in common.Concat(details).ToList())
        {
            model[key] = value?.DeepClone();
        }

        return model;
    }

    /// <summary>
    /// Anonymous member names pass through Serializer.DefaultJson, so the JSON key casing follows
    /// those options.
    /// </summary>
    private static JsonObject Node(object value) => JsonSerializer.SerializeToNode(value, Serializer.DefaultJson)!.AsObject();
}

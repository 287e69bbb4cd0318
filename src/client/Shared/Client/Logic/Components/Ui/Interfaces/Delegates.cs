/*
 * Declares the void delegate signatures used for events of the Action Center, its actions and the
 * UI.
 */
namespace Shared.Client.Logic.Components.Ui.Interfaces;

public delegate void AppShortcutLaunchedDelegate(string uri, string source, bool succeeded);

public delegate void PendingConsumerActionsUpdatedDelegate();

public delegate void AppTriggeredDelegate(string id);

public delegate void AppCancelledDelegate(string id);

public delegate void WeblinkActivatedDelegate(string url);

/// <summary>
/// liveAppInstance may be null.
/// </summary>
public delegate void SamlLinkDelegate(string url, Guid? liveAppInstance);

public delegate void SendCurrentStateDelegate();

public delegate void AutoLoginCancelledDelegate();

public delegate void ProcessingDoneDelegate();

/// <summary>
/// Receives the state that Action.SetState has just stored.
/// </summary>
public delegate void ActionStateChangedDelegate(ActionState state);

public delegate void UserInputDelegate();

public delegate void SuspendOrResumeDelegate();

public delegate void CleanUpStateDelegate();

public delegate void SendStoredSettingsDelegate(string secureStorageBlob);

public delegate void ShutdownDelegate();

public delegate void ReadyDelegate();

public delegate void LogoutDelegate();

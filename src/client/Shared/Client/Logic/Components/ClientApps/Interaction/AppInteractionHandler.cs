/*
 * Runs the flow started by pressing an app shortcut. It holds at most one AppInteraction and
 * replaces it on each press. When a user action ends, the handler only sets a flag, and the next
 * call to SynchronizeInteractions shows the next remedy step. When no remedies remain, the app is
 * launched through IAppLauncher unless it is blocked, and the interaction is disposed.
 */
using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps.Interaction;

public class AppInteractionHandler : IUserActionEndListener
{
    private readonly ClientAppStore _clientAppStore;
    private readonly IUserActionInteractionProvider _userActionInteractionProvider;
    private readonly IAppLauncher _appLauncher;
    private AppInteraction _existingAppInteraction;
    /// <summary>
    /// Set by UserActionFinished and consumed by SynchronizeInteractions, so the next step runs on
    /// the thread that calls SynchronizeInteractions and not inside the end callback.
    /// </summary>
    private bool _processNextInteraction;

    public AppInteractionHandler(
        ClientAppStore clientAppStore,
        IUserActionInteractionProvider userActionInteractionProvider,
        IAppLauncher appLauncher
    )
    {
        _clientAppStore = clientAppStore;
        _userActionInteractionProvider = userActionInteractionProvider;
        _appLauncher = appLauncher;
    }

    public void HandleAppPressed(string id)
    {
        Log.Info($"Starting the process for App Shortcut '{id}'.");
        // An interaction still running from an earlier press is removed before the new one starts.
        if (_existingAppInteraction is not null)
        {
            DisposeAppInteraction();
        }

        if (!_clientAppStore.StoredAppExists(id))
        {
            // Thrown to the caller before anything is created, so no interaction is current
            // afterwards.
            throw new MissingIdException($"Could not retrieve stored client app with ID '{id}'");
        }

        var clientAppStoreFetcher = new ClientAppStoreFetcher(id, _clientAppStore);
        var clientApp = clientAppStoreFetcher.GetClientApp();
        _existingAppInteraction =
            new AppInteraction(_userActionInteractionProvider, clientAppStoreFetcher, clientApp.DisplayName);
        NextUserActionInteraction();
    }

    public void HandleAppCancelled(string id)
    {
        // The id is not checked; whatever interaction is current is dropped.
        _existingAppInteraction?.Dispose();
        _existingAppInteraction = null;
    }

    public void SynchronizeInteractions()
    {
        if (!_processNextInteraction)
        {
            return;
        }

        // Cleared before advancing, so each finished user action moves the flow forward at most
        // once.
        _processNextInteraction = false;
        NextUserActionInteraction();
    }

    private void NextUserActionInteraction()
    {
        if (_existingAppInteraction is null)
        {
            Log.Warn("App Shortcut is not available for interaction.");
            return;
        }

        try
        {
            // While remedies remain, the next one is shown and the interaction is kept; otherwise
            // the app is launched.
            if (_existingAppInteraction.InteractionsExists())
            {
                _existingAppInteraction.PrepareNextInteraction(this);
                return;
            }

            AppInteractionFinished();
        }
        catch (MissingIdException missingIdException)
        {
            Log.Warn($"Failed to prepare user interaction on app with message '{missingIdException.Message}'");
        }

        // Reached after a launch, where the interaction is already disposed and this is a no-op,
        // or after a MissingIdException.
        DisposeAppInteraction();
    }

    public void UserActionFinished() => _processNextInteraction = true;

    private void AppInteractionFinished()
    {
        // Read before disposing, since both values come from the interaction's fetcher.
        string uri = _existingAppInteraction.GetAppUri();
        string displayName = _existingAppInteraction.GetAppDisplayName();
        if (!_existingAppInteraction.InteractionBlocked())
        {
            try
            {
                _appLauncher.Launch(uri, displayName);
            }
            catch (ErrorMessageException appCrashException)
            {
                Log.Error($"App {uri} crashed unexpectedly. {appCrashException.Message}");
            }
        }
        else
        {
            Log.Info($"AppShortcut URL was prevented from opening. {uri}");
        }

        DisposeAppInteraction();
    }

    private void DisposeAppInteraction()
    {
        // Resetting the flag stops a pending SynchronizeInteractions from advancing an interaction
        // that no longer exists.
        _processNextInteraction = false;
        _existingAppInteraction?.Dispose();
        _existingAppInteraction = null;
    }
}

/*
 * Keeps the app shortcuts of entitled sites in step with what each site's source holds, and turns
 * shortcut presses into interactions. Event handlers only set a flag or enqueue. Process, called
 * repeatedly on the logic thread, does the work: it subscribes to every current source, rebuilds
 * the store and the shortcut list when flagged, handles queued presses in order, and then
 * synchronizes interactions.
 */
using System.Collections.Concurrent;
using Shared.Client.Logic.Components.ClientApps.Interaction;
using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps;

/// Gathers the app shortcuts of the entitled sites for the UI and runs the interaction when the user presses one.
/// Presses arrive on the UI's thread; they are handled in Process, on the logic thread.
public class ClientAppLogic : IDisposable
{
    private readonly ActionCenter _actionCenter;
    private readonly SitesLogic _sitesLogic;
    private readonly ClientAppStore _clientAppStore = new();
    private readonly AppInteractionHandler _appInteractionHandler;
    /// <summary>
    /// Presses and cancels in arrival order; Triggered is false for a cancel.
    /// </summary>
    private readonly ConcurrentQueue<(string Id, bool Triggered)> _presses = new();
    private HashSet<string> _entitledSites = new();
    /// <summary>
    /// Starts true so the first Process builds the list; it is volatile because event handlers set
    /// it and Process reads it.
    /// </summary>
    private volatile bool _appsChanged = true;

    public ClientAppLogic(ActionCenter actionCenter, SitesLogic sitesLogic, UserActionLifeCycleLogic userActionLifeCycleLogic)
    {
        _actionCenter = actionCenter;
        _sitesLogic = sitesLogic;
        _appInteractionHandler = new AppInteractionHandler(_clientAppStore, userActionLifeCycleLogic, actionCenter);
        _actionCenter.OnAppTriggered += HandleAppTriggered;
        _actionCenter.OnAppCancelled += HandleAppCancelled;
    }

    /// Only the apps of entitled sites are offered.
    public void ParseEntitlementToken(IEnumerable<SiteEntitlements> siteEntitlements)
    {
        _entitledSites = siteEntitlements.Select(site => site.SiteName).ToHashSet();
        _appsChanged = true;
    }

    public void Process()
    {
        foreach (var source in _sitesLogic.ClientAppSources.Values)
        {
            // Removing before adding keeps one subscription per source however often Process runs,
            // and sources added since the last call get one too.
            source.OnClientAppsUpdated -= HandleClientAppsUpdated;
            source.OnClientAppsUpdated += HandleClientAppsUpdated;
        }

        if (_appsChanged)
        {
            _appsChanged = false;
            // Sources of sites missing from the entitlement set contribute nothing; with sources A
            // and B and only A entitled, only A's apps are kept.
            var apps = _sitesLogic.ClientAppSources.Where(pair => _entitledSites.Contains(pair.Key))
                .SelectMany(pair => pair.Value.ClientApps).ToList();
            _clientAppStore.Replace(apps);
            var shortcuts = new AppShortcutStore();
            shortcuts.Shortcuts.AddRange(apps);
            // A new shortcut store is assigned rather than the old one being modified.
            _actionCenter.AppShortcutStore = shortcuts;
        }

        while (_presses.TryDequeue(out var press))
        {
            try
            {
                if (press.Triggered) _appInteractionHandler.HandleAppPressed(press.Id);
                else _appInteractionHandler.HandleAppCancelled(press.Id);
            }
            catch (MissingIdException e)
            {
                // A press for an app that has since disappeared is only logged, so the rest of the
                // queue is still handled.
                Log.Warn(e.Message);
            }
        }

        _appInteractionHandler.SynchronizeInteractions();
    }

    public void Dispose()
    {
        _actionCenter.OnAppTriggered -= HandleAppTriggered;
        _actionCenter.OnAppCancelled -= HandleAppCancelled;
        foreach (var source in _sitesLogic.ClientAppSources.Values)
        {
            source.OnClientAppsUpdated -= HandleClientAppsUpdated;
        }
    }

    private void HandleClientAppsUpdated() => _appsChanged = true;

    private void HandleAppTriggered(string id) => _presses.Enqueue((id, true));

    private void HandleAppCancelled(string id) => _presses.Enqueue((id, false));
}

/*
 * Turns consumables into Action Center user actions and removes them when they finish. Consumables
 * arrive in two ways: Consume without properties and the CreateUserInteraction methods add at
 * once, while Consume with properties only queues for Process. Each action's state and
 * processing-done events push it onto _updated. Process drains the remedy queue, then the updated
 * queue, removing completed or canceled actions and asking again for input on the others that are
 * no longer processing. _actions maps each shown action to the listener told when it ends, null
 * for gateway remedies and plain consumables.
 */
using System.Collections.Concurrent;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.UserAction;

/// Turns consumables into user actions in the Action Center and removes them once they are answered. The answers
/// arrive on other threads; the Action Center is only touched from Process, on the logic thread.
public class UserActionLifeCycleLogic : IRemedyConsumer, IUserActionInteractionProvider, IDisposable
{
    private readonly IActionCenter _actionCenter;
    private readonly IRemedyActionHandler _remedyActionHandler;
    private readonly IDeviceClaimsHandler _deviceClaimsHandler;
    private readonly IdentityProvider _identityProvider;
    /// <summary>
    /// Each action currently shown, with the listener told when it completes; a plain Dictionary,
    /// not a concurrent one like the two queues below.
    /// </summary>
    private readonly Dictionary<Ui.ProviderActions.UserAction, IUserActionEndListener?> _actions = new();
    /// <summary>
    /// Filled from the actions' event handlers and drained by Process; one action can be queued
    /// more than once, by both events.
    /// </summary>
    private readonly ConcurrentQueue<Ui.ProviderActions.UserAction> _updated = new();
    private readonly ConcurrentQueue<(IConsumable, ConsumableProperties)> _remedies = new();

    public UserActionLifeCycleLogic(IActionCenter actionCenter, IRemedyActionHandler remedyActionHandler,
        IDeviceClaimsHandler deviceClaimsHandler, IdentityProvider identityProvider)
    {
        _actionCenter = actionCenter;
        _remedyActionHandler = remedyActionHandler;
        _deviceClaimsHandler = deviceClaimsHandler;
        _identityProvider = identityProvider;
    }

    /// <summary>
    /// Adds at once with default properties and no listener, so nothing is told when the action
    /// ends.
    /// </summary>
    public void Consume(IConsumable consumable) => Add(consumable, new ConsumableProperties(), null);

    public void Consume(List<IConsumable> consumables) => consumables.ForEach(Consume);

    /// A gateway's remedy, from the control channel's thread; it is shown at the next Process.
    public void Consume(IConsumable consumable, ConsumableProperties properties) => _remedies.Enqueue((consumable, properties));

    public void CreateUserInteraction(IConsumable consumable, IUserActionEndListener listener, ConsumableProperties properties)
    {
        Add(consumable, properties, listener);
    }

    /// <summary>
    /// All actions share the one listener, which is told each time one of them is removed with
    /// notify; siblings dropped along with a group are not told separately.
    /// </summary>
    public void CreateMultipleUserInteractions(List<IConsumable> consumables, IUserActionEndListener listener, ConsumableProperties properties)
    {
        consumables.ForEach(consumable => Add(consumable, properties, listener));
    }

    /// Removes the actions of the app shortcut interaction, if one is shown.
    public void TryRemoveExisting()
    {
        // Takes every action that has a listener, which only the CreateUserInteraction methods
        // give; ToList copies the keys first because Remove edits _actions.
        foreach (var action in _actions.Where(pair => pair.Value != null).Select(pair => pair.Key).ToList())
        {
            Remove(action, notify: false);
        }
    }

    public void RemoveRequests(Type type)
    {
        // Type.IsInstanceOfType also matches subclasses of the given type.
        foreach (var action in _actions.Keys.Where(type.IsInstanceOfType).ToList())
        {
            Remove(action, notify: false);
        }
    }

    /// Answered actions leave the Action Center; failed answers ask the user again.
    public void Process()
    {
        // Add runs here rather than in Consume, so _actions and the Action Center change on the
        // thread calling Process.
        while (_remedies.TryDequeue(out var remedy))
        {
            Add(remedy.Item1, remedy.Item2, null);
        }

        while (_updated.TryDequeue(out var action))
        {
            // Skips actions already removed, for example as a group sibling or when both events
            // queued the same action.
            if (!_actions.ContainsKey(action)) continue;
            if (action.State is ActionState.Completed or ActionState.Canceled)
            {
                Log.Info($"User action '{action.PrintClassName()}' [{action.Id}] is {action.State}.");
                Remove(action, notify: true);
            }
            else if (!action.Processing)
            {
                // Still open and no longer processing, such as after a failed answer, so the
                // Action Center shows it for input again.
                _actionCenter.RequestNewInput(action);
            }
        }
    }

    public void Dispose()
    {
        // Removes without notifying any listener; ToList snapshots the keys since Remove edits the
        // dictionary.
        foreach (var action in _actions.Keys.ToList())
        {
            Remove(action, notify: false);
        }
    }

    private void Add(IConsumable consumable, ConsumableProperties properties, IUserActionEndListener? listener)
    {
        var action = Create(consumable);
        // Create returns null for consumable types it does not map; these are logged and dropped.
        if (action == null)
        {
            Log.Warn($"No user action for '{consumable.PrintClassName()}'.");
            return;
        }

        // Only one client update offer is kept: older NewClientUpdateAction entries are removed,
        // without notify, before the new one is added.
        if (action is NewClientUpdateAction)
        {
            RemoveRequests(typeof(NewClientUpdateAction));
        }

        // The properties fill the display name only when Create set none, can turn fullscreen on
        // but never off, and always set Dismissable.
        action.DisplayName ??= properties.DisplayName;
        action.ShowFullscreen |= properties.ShowFullscreen;
        action.Dismissable = properties.Dismissible;
        // Only Completed and Canceled are queued here; other state changes reach Process only
        // through OnProcessingDone.
        action.OnStateChange += state =>
        {
            if (state is ActionState.Completed or ActionState.Canceled) _updated.Enqueue(action);
        };
        action.OnProcessingDone += () => _updated.Enqueue(action);
        _actions[action] = listener;
        _actionCenter.RequestNewInput(action);
    }

    private Ui.ProviderActions.UserAction? Create(IConsumable consumable)
    {
        // The switch takes the first matching case, so a subclass listed after its base would go
        // to the base's case; any unlisted type gives null.
        return consumable switch
        {
            RemedyDisplayMessage remedy => new MessageAction(remedy.ActionIdentifier, remedy.GroupId) { Message = remedy.Message },
            RemedyOtp remedy => new OtpAction(remedy, _remedyActionHandler, _identityProvider)
                { Message = remedy.Message, DisplayName = remedy.RemedyProperties.DisplayName },
            RemedyEnterPassword remedy => new EnterPasswordAction(remedy, _remedyActionHandler, _identityProvider)
                { Message = remedy.Message, DisplayName = remedy.RemedyProperties.DisplayName },
            RemedyReason remedy => new ReasonAction(remedy, _deviceClaimsHandler)
                { Message = remedy.Message, DisplayName = remedy.RemedyProperties.DisplayName },
            MotdConsumable motd => new MotdAction { Message = motd.Message, ShowFullscreen = motd.ShowFullscreen },
            PasswordWarningConsumable warning => new PasswordWarningAction(warning.Expires) { Message = warning.Message },
            UnsupportedShortcutConsumable shortcut => new MessageAction(null, null, notSupported: true) { DisplayName = shortcut.Source },
            ProfileConfigurationUpdateConsumable update => new ProfileConfigurationUpdateAction(update.ApplyProfileConfiguration),
            UpdateClientConsumable update => new NewClientUpdateAction(update.UpdateResult),
            _ => null
        };
    }

    /// <summary>
    /// Only the removed action's own listener can be notified; its group siblings leave _actions
    /// silently.
    /// </summary>
    private void Remove(Ui.ProviderActions.UserAction action, bool notify)
    {
        (action as OtpAction)?.StopTask();
        _actions.Remove(action, out var listener);
        _actionCenter.RemoveRequest(action);
        // The Action Center drops the whole group: its other answers are no longer asked for.
        foreach (var sibling in _actions.Keys.Where(other => other.GroupIds.Intersect(action.GroupIds).Any()).ToList())
        {
            (sibling as OtpAction)?.StopTask();
            // Example: removing an action with GroupIds {g1} also drops every other action whose
            // GroupIds contain g1, but not one with only {g2}.
            _actions.Remove(sibling);
        }

        // notify is true only from Process, for completed or canceled actions.
        if (notify)
        {
            listener?.UserActionFinished();
        }
    }
}

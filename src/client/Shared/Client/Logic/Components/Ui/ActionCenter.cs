/*
 * Holds the pending actions of one session and relays UI requests to them and to other listeners
 * through events. Actions enter through RequestNewInput, which merges or replaces them in
 * AddAction. They leave through RemoveRequest, CleanUp, or the dismiss and not-supported paths of
 * AppCancelled and DeactivateAction. Changes to the action list raise
 * OnPendingConsumerActionsUpdated, while changes to overall UI state raise OnSendCurrentState.
 * Lookup by id only considers actions that implement IUserAction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Ui
{
    public class ActionCenter : IActionCenter, IActionCenterSession, IActionCenterConsumer, IAppLauncher
    {
        public event AppShortcutLaunchedDelegate OnAppShortcutLaunched;
        public event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
        public event AppTriggeredDelegate OnAppTriggered;
        public event AppCancelledDelegate OnAppCancelled;
        public event WeblinkActivatedDelegate OnSendWeblink;
        public event SamlLinkDelegate OnSendSamlLink;
        public event SendCurrentStateDelegate OnSendCurrentState;
        public event AutoLoginCancelledDelegate OnAutoLoginCancelled;

        /// <summary>
        /// Ordered list of all pending actions; consumers receive a copy of it through
        /// GetPendingConsumerActions rather than the list itself.
        /// </summary>
        private readonly List<IAction> _actions;

        private readonly IShortcutHandler _shortcutHandler;

        public ActionCenter(IShortcutHandler shortcutHandler)
        {
            _actions = new List<IAction>();
            _appShortcutStore = new ClientApps.Types.AppShortcutStore();
            _shortcutHandler = shortcutHandler;
            // Weblinks raised by the shortcut handler are forwarded unchanged as OnSendWeblink.
            _shortcutHandler.WeblinkActivated += SendWeblink;
        }

        private ClientApps.Types.AppShortcutStore _appShortcutStore;
        public ClientApps.Types.AppShortcutStore AppShortcutStore
        {
            get => _appShortcutStore;
            // Assigning a new store raises OnSendCurrentState; changing the contents of the
            // existing store through the getter does not.
            set
            {
                _appShortcutStore = value;
                SendCurrentState();
            }
        }

        public void CleanUp()
        {
            // Iterates over a snapshot, and stops each OTP action's task before the list is
            // cleared so the task does not outlive its list entry.
            foreach (var action in _actions.ToList())
            {
                if (action is OtpAction otpAction)
                {
                    otpAction.StopTask();
                }
            }
            _actions.Clear();
            _appShortcutStore.Clear();
            // Only the pending-actions event is raised here; no OnSendCurrentState is sent.
            NotifyOnPendingConsumerActionsUpdated();
        }

        public void Launch(string uri, string source)
        {
            Log.Info($"Launching App with URL '{uri}'");
            var handled = _shortcutHandler.HandleUrl(uri);
            OnAppShortcutLaunched?.Invoke(uri, source, handled);
        }

        public void AppTriggered(string id)
        {
            OnAppTriggered?.Invoke(id);
        }

        public void AppCancelled(string id)
        {
            // The cancel event fires before the lookup, so listeners also hear about ids that
            // match no action.
            OnAppCancelled?.Invoke(id);
            var action = GetUserActionFromId(id);
            if (action == null) return;
            action.Deactivate();
            // Non-dismissable actions are only deactivated and stay in the list.
            if (action.Dismissable)
            {
                RemoveRequest(action);
            }
            SendCurrentState();
        }

        public void SendWeblink(string url)
        {
            OnSendWeblink?.Invoke(url);
        }

        public void SendSamlLink(string url, Guid? liveAppInstance)
        {
            OnSendSamlLink?.Invoke(url, liveAppInstance);
        }

        public void ActivateAction(string id)
        {
            var action = GetUserActionFromId(id);
            if (action == null)
            {
                Log.Debug($"Nothing to activate '{id}'.");
                return;
            }
            action.Activate();
        }

        public void DeactivateAction(string id)
        {
            var action = GetUserActionFromId(id);
            if (action == null)
            {
                Log.Debug($"Nothing to deactivate '{id}'.");
                return;
            }

            action.Deactivate();
            if (action.NotSupported)
            {
                // In cases where the action is 'not supported',
                // we want to forcefully remove it.
                RemoveRequest(action);
            }
            SendCurrentState();
        }

        public IUserAction GetUserActionFromId(string id)
        {
            // Returns the first IUserAction with an equal Id, or null; actions that are not
            // IUserAction are never matched.
            return _actions.Where(action => action is IUserAction).Cast<IUserAction>().FirstOrDefault(ua => ua.Id == id);
        }

        public List<IAction> GetPendingConsumerActions()
        {
            Log.Trace("Retrieve pending consumer actions");
            // Returns a copy so callers can iterate while actions are added or removed.
            return new List<IAction>(_actions);
        }

        public void RequestNewInput(IAction action)
        {
            // WaitForUserInput and the notification run on the passed action even when AddAction
            // merged it into an existing entry or it was already present.
            if (!ActionAlreadyExist(action))
            {
                AddAction(action);
            }
            Log.Debug($"Request new input for '{action.PrintClassName()}'");
            action.WaitForUserInput();
            NotifyActionUpdated(action);
        }

        public void RemoveRequest(IAction action, bool silent = false)
        {
            if (Log.IsDebugEnabled)
            {
                var silentMsg = silent ? "silently" : "";
                Log.Debug($"RemoveRequest '{action.PrintClassName()}' {silentMsg}");
            }

            if (!ActionAlreadyExist(action))
            {
                Log.Debug("Action could not be found");
                return;
            }

            try
            {
                // Collects every action sharing at least one group id with the given one. For
                // example, given groups {A,B} and stored X{A}, Y{B}, Z{C}, X and Y are removed and
                // Z stays. An action in two shared groups is listed twice in temp; the second
                // Remove finds nothing and returns false.
                var temp = new List<IAction>();
                foreach (var groupId in action.GroupIds)
                {
                    temp.AddRange(_actions.Where(a => a.GroupIds.Contains(groupId)).Distinct());
                }
                foreach (var item in temp)
                {
                    _actions.Remove(item);
                }
                // Covers an action with no group ids, which the group loop cannot reach.
                _actions.Remove(action);
            }
            catch (ArgumentOutOfRangeException)
            {
                Log.Warn("Action already removed.");
                return;
            }

            // Only the given action is finished; group members removed above are not.
            action.Finish();
            if (!silent)
            {
                NotifyActionUpdated(action);
            }
        }

        private void AddAction(IAction action)
        {
            // User actions without group ids are dropped without being added. A user action whose
            // Id is already stored is not added either: its group ids are merged into the stored
            // one, skipping duplicates, so the list keeps one entry per Id.
            if (action is IUserAction userAction)
            {
                if (userAction.GroupIds.Count <= 0) return;
                var existingAction = GetUserActionFromId(userAction.Id);
                if (existingAction != null)
                {
                    userAction.GroupIds.ForEach(e =>
                    {
                        if (!existingAction.GroupIds.Contains(e))
                        {
                            existingAction.GroupIds.Add(e);
                        }
                    });
                    return;
                }
            }

            // A new client-update action replaces all earlier ones, so at most one is kept.
            if (action is NewClientUpdateAction)
            {
                var clientUpdateActions = _actions.FindAll(a => a is NewClientUpdateAction);
                foreach (var item in clientUpdateActions)
                {
                    _actions.Remove(item);
                }
            }

            _actions.Add(action);
        }

        private bool ActionAlreadyExist(IAction action)
        {
            // Without group ids, presence is plain list Contains; with them, the Equals match must
            // also have GroupIds that are Equals to the given action's GroupIds.
            if (action.GroupIds.Count == 0)
            {
                return _actions.Contains(action);
            }
            var foundAction = _actions.Find(a => a.Equals(action));
            if (foundAction == null) return false;
            return action.GroupIds.Equals(foundAction.GroupIds);
        }

        public void SendCurrentState()
        {
            OnSendCurrentState?.Invoke();
        }

        public void CancelAutoLogin()
        {
            foreach (var action in _actions.ToList())
            {
                if (action is AuthenticationLoginAction loginAction)
                {
                    // Only login actions are touched, and other pending actions keep their state;
                    // OnAutoLoginCancelled is raised even when no login action exists.
                    loginAction.AutoLoginOngoing = false;
                    loginAction.Processing = false;
                }
            }
            OnAutoLoginCancelled?.Invoke();
        }

        private void NotifyActionUpdated(IAction action)
        {
            // A null action raises nothing.
            if (action == null)
            {
                return;
            }
            NotifyOnPendingConsumerActionsUpdated();
        }

        private void NotifyOnPendingConsumerActionsUpdated()
        {
            Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");
            OnPendingConsumerActionsUpdated?.Invoke();
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Session
{
    /// <summary>
    /// Session state machine for one profile. Sub-logic is created and released in PrepareState and
    /// DiscardState as the session moves between logging in, logged in and disconnecting.
    /// </summary>
    public class SessionLogic : IStateLogic, ISessionLogic
    {
        /// <summary>
        /// Result of comparing connected sites with all known sites.
        /// </summary>
        public enum ConnectedSitesStatus
        {
            /// <summary>
            /// No sites are connected.
            /// </summary>
            None,
            /// <summary>
            /// At least one site is connected, not all sites are connected.
            /// </summary>
            Partially,
            /// <summary>
            /// All sites are connected.
            /// </summary>
            All
        }
        /// <summary>
        /// Guards _lastNetworkActivity, which the VPN driver event writes and EvaluateIdleTimeout
        /// reads, possibly from different threads.
        /// </summary>
        private readonly object _networkActivityLock = new object();
        private DateTimeOffset _lastNetworkActivity = DateTimeOffset.UtcNow;

        public ConnectionStatus ConnectionStatus => _internalState.ConnectionStatus;
        public IActionCenter ActionCenter { get; }
        public SessionDetailsHandler SessionDetailsHandler { get; }
        /// <summary>
        /// False until LoggedInState has created a site status provider, and again after
        /// DisconnectingState is discarded.
        /// </summary>
        public bool IsSuspended => _siteStatusProvider?.Suspended ?? false; 
        public Profile Profile { get; }
        private ControllerDefinedClientSettings _clientSettings;
        private string _helpUrl;

        public ControllerDefinedClientSettings ClientSettings
        {
            get => _clientSettings;
            private set
            {
                Log.Debug("New client settings from controller.");
                _clientSettings = value;
                // Every assignment pushes the current state to the UI, even when the value has not
                // changed.
                _statusProvider.SendCurrentState();
            }
        }

        public string HelpUrl
        {
            get => _helpUrl;
            private set
            {
                _helpUrl = value;
                _statusProvider.SendCurrentState();
            }
        }
        /// <summary>
        /// Recomputed on every access from the CA certificate thumbprint and the controller host.
        /// </summary>
        private ConfiguringCollectiveIdentifier ConfiguringCollectiveIdentifier =>
            new ConfiguringCollectiveIdentifier(_certificateProvider.CaCertificate.GetSha256ThumbprintLower(), _loginData.ControllerUrl.Url.Host);

        private readonly StatusProvider _statusProvider;
        private readonly ITokenProvider _tokenProvider;
        private readonly DeviceClaimsHandler _deviceClaimsHandler;
        private readonly LoginLogicFactory _loginLogicFactory;
        private readonly ConnectedLogicFactory _connectedLogicFactory;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly IPlatformTools _platformTools;
        private readonly ClientType _clientType;
        private readonly ControllerApi _controllerApi;

        private readonly LoginData _loginData;
        private VpnDriverLogic _vpnDriverLogic;
        private ControllerLogic _controllerLogic;
        private LoginLogic _loginLogic;
        private UserActionLifeCycleLogic _userActionLifeCycleLogic;
        private SitesLogic _sitesLogic;
        private SiteStatusProvider _siteStatusProvider;
        private IDeviceNetworkLogic _deviceNetworkLogic;
        private ClientAppLogic _clientAppLogic;
        private ErrorMessage _logoutErrorMessage;
        private bool _removeCredentialsOnLogout;
        private bool _shouldAutoLogin;
        private bool _disposing;

        public LogicStatus Status
        {
            get
            {
                // A working VPN driver makes the session report Working. Otherwise the sites logic
                // decides between None and Working.
                if (_vpnDriverLogic.Status == LogicStatus.Working)
                {
                    return LogicStatus.Working;
                }
                return _sitesLogic.Status == LogicStatus.None ? LogicStatus.None : LogicStatus.Working;
            }
        }

        private SessionLogicState _internalState;

        public DateTimeOffset UnavailableAt { get; set; }

        private SessionLogicState _queuedState;

        public SessionLogic(ActionCenter actionCenter, Profile profile, ITokenProvider tokenProvider,
            DeviceClaimsHandler deviceClaimsHandler, LoginLogicFactory loginLogicFactory,
            ConnectedLogicFactory connectedLogicFactory, AppConfiguration appConfig,
            IVersionUpdateLogic versionUpdateLogic, StatusProvider statusProvider,
            SessionDetailsHandler sessionDetailsHandler, ICertificateProvider certificateProvider, bool shouldAutoLogin,
            ClientType clientType, ControllerApi controllerApi)
        {
            ActionCenter = actionCenter;
            // The session starts in IdleState so that the move to LoggingInState at the end of the
            // constructor passes through the same transition check as later changes. All event
            // subscriptions are made before that move.
            _internalState = new IdleState(this);

            _controllerApi = controllerApi;
            Profile = profile;

            _tokenProvider = tokenProvider;
            _deviceClaimsHandler = deviceClaimsHandler;
            _loginLogicFactory = loginLogicFactory;
            _connectedLogicFactory = connectedLogicFactory;
            _versionUpdateLogic = versionUpdateLogic;
            _statusProvider = statusProvider;
            _certificateProvider = certificateProvider;
            _settingsManager = appConfig.SettingsManager;
            _secureStorage = appConfig.SecureStorage;
            _platformTools = appConfig.PlatformTools;
            SessionDetailsHandler = sessionDetailsHandler;
            _shouldAutoLogin = shouldAutoLogin;

            _clientType = clientType;

            _loginData = new LoginData {ControllerUrl = profile.ControllerUrl, IdentityProvider = profile.IdentityProvider};

            ActionCenter.OnAppShortcutLaunched += HandleAppShortcutLaunched;

            tokenProvider.OnClaimsTokenUpdated += SessionDetailsHandler.OnNewClaimsToken;
            tokenProvider.OnClaimsTokenExpired += SessionDetailsHandler.OnClaimsTokenExpired;
            tokenProvider.OnEntitlementTokensUpdated += SessionDetailsHandler.OnNewEntitlementTokens;
            tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokenUpdated;

            SessionDetailsHandler.OnSessionDetailsUpdated += HandleSessionDetailsUpdated;
            SessionDetailsHandler.OnSitesUnreachableUpdated += HandleSiteUnreachableUpdated;

            _controllerApi.OnForceProfileSettings += HandleForceProfileSettings;

            _versionUpdateLogic.UpdateStateChanged += HandleUpdateStateChanged;

            // Subscribing to NetworkChange can throw NetworkInformationException on some
            // platforms. The failure is only logged, and the session then runs without address
            // change handling.
            try
            {
                NetworkChange.NetworkAddressChanged += HandleNetworkAddressChanged;
            }
            catch (NetworkInformationException e)
            {
                Log.Warn("Failed to add network address change listener: " + e.GetMessage());
            }

            _deviceClaimsHandler.DeviceClaimsNeedUpdate += HandleDeviceClaimsNeedUpdate;

            UpdateInternalState(new LoggingInState(this));
        }

        /// <summary>
        /// _disposing is set before anything is unsubscribed, and handlers are detached before the
        /// sub-logic is disposed, so no event reaches a disposed component.
        /// </summary>
        public void Dispose()
        {
            Log.Debug("Begin dispose");

            // disposing is set to true to prevent auto-updates from being triggered by new entitlement tokens
            // that may be queued up in the API
            _disposing = true;

            ActionCenter.OnAppShortcutLaunched -= HandleAppShortcutLaunched;
            _tokenProvider.OnClaimsTokenUpdated -= SessionDetailsHandler.OnNewClaimsToken;
            _tokenProvider.OnClaimsTokenExpired -= SessionDetailsHandler.OnClaimsTokenExpired;
            _tokenProvider.OnEntitlementTokensUpdated -= SessionDetailsHandler.OnNewEntitlementTokens;
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokenUpdated;

            SessionDetailsHandler.OnSessionDetailsUpdated -= HandleSessionDetailsUpdated;
            SessionDetailsHandler.OnSitesUnreachableUpdated -= HandleSiteUnreachableUpdated;

            _versionUpdateLogic.UpdateStateChanged -= HandleUpdateStateChanged;

            _deviceClaimsHandler.DeviceClaimsNeedUpdate -= HandleDeviceClaimsNeedUpdate;

            _controllerApi.OnForceProfileSettings -= HandleForceProfileSettings;

            try
            {
                NetworkChange.NetworkAddressChanged -= HandleNetworkAddressChanged;
            }
            catch (NetworkInformationException e)
            {
                Log.Debug("Failed to remove network address change listener: " + e.GetMessage());
            }

            _logoutErrorMessage = null;
            _controllerLogic?.Dispose();
            _loginLogic?.Dispose();
            _userActionLifeCycleLogic?.Dispose();
            _sitesLogic?.Dispose();
            _siteStatusProvider?.Dispose();
            _vpnDriverLogic?.Dispose();
            _clientAppLogic?.Dispose();
            Log.Debug("Dispose finished");
        }

        /// <summary>
        /// 1. Logs out/discards all IP assignments from all sites/routes set.
        /// 2. Stops sending keep-alive packets over warpc channels.
        /// 3. Updates the Session internal ConnectionStatus to "Connecting".
        /// </summary>
        public void Suspend(bool byPolicy = false)
        {
            //VPN connection has not been initiated, no need to suspend
            if (ConnectionStatus.IsDisconnected())
            {
                return;
            }

            if (_siteStatusProvider != null)
            {
                _siteStatusProvider.Suspended = true;
            }
            SessionDetailsHandler.Suspend(byPolicy);

            // We just need to trigger logic to disconnect after SiteStatusProvider.Suspended set to true.
            // Pass dummy values to do the trigger.
            var currentTime = Time.GetTimeInSecondsSinceStart();
            // An empty site list with the changed flag set forces the sites logic to act on the
            // now suspended provider.
            _sitesLogic.SynchronizeSites(new Sites.Types.Sites(), true, currentTime);
            ProcessVpnDriver(currentTime);

            _clientAppLogic.Process();
        }

        /// <summary>
        /// 1. Updates the internal ConnectionStatus to "Connecting".
        /// 2. Logs in to previously connected sites.
        /// 3. Resumes sending keep-alive packets over warpc channels.
        /// 4. Notifies the driver that we are ready for network activity.
        /// </summary>
        public void Resume()
        {
            // Updating the connection status to 'connecting'
            _internalState.ConnectionStatus = ConnectionStatus.Connecting;

            // when we resume we want to contact the controller asap so we reset DC update timer
            _controllerLogic.ResetDeviceClaimUpdateTimer();

            // Start to monitor again (in case network activity occurred between suspend & resume events)
            SessionDetailsHandler.Resume();
            if (_siteStatusProvider != null)
            {
                _siteStatusProvider.Suspended = false;
                _siteStatusProvider.UpdateSiteConfig();
            }
        }

        public void PortalBannerShown()
        {
            SessionDetailsHandler.OnPortalBannerShown();
        }

        /// <summary>
        /// Adds a consumable to be processed by the consumable process logic.
        /// </summary>
        /// <param name="applyProfileConfiguration">A function that applies profile configuration.</param>
        public void HandleProfileConfigurationChanged(Func<Task> applyProfileConfiguration)
        {
            AddConsumable(new ProfileConfigurationUpdateConsumable(applyProfileConfiguration));
        }

        public void AbortPendingUserActions(Type type)
        {
            _userActionLifeCycleLogic?.RemoveRequests(type);
        }
        public ConnectedSitesStatus GetConnectedSites()
        {
            return _sitesLogic.GetConnectedSites();
        }

        /// <summary>
        /// The timeout is in minutes and becomes seconds, e.g. 15 minutes gives 900 seconds, and
        /// only idle times strictly above it log out. User idle time is checked first; network idle
        /// time is checked only when that policy flag is on. A suspended profile is evaluated even
        /// when its status reads as disconnected.
        /// </summary>
        public void EvaluateIdleTimeout(int userSecondsIdle, Time currentTime)
        {
            // Check if either connection is established or establishing
            if ((!_internalState.ConnectionStatus.IsDisconnected() || IsSuspended) &&
                _tokenProvider.AuthenticationData?.InactivityTimeoutMinutes > 0)
            {
                // If any, evaluate if user inactivity should lead to a logout
                int userInactivityTimeout = _tokenProvider.AuthenticationData.InactivityTimeoutMinutes * 60;
                if (userSecondsIdle > userInactivityTimeout)
                {
                    Log.Info($"Signing out profile {Profile.Name} after user being inactive for {userSecondsIdle} seconds.");
                    IdleTimeoutLogout(currentTime);
                }
                else if (_tokenProvider.AuthenticationData.NetworkInactivityTimeoutEnabled)
                {
                    var networkSecondsIdle = 0.0;
                    lock (_networkActivityLock)
                    {
                        networkSecondsIdle = (DateTimeOffset.UtcNow - _lastNetworkActivity).TotalSeconds;
                    }

                    if (networkSecondsIdle > userInactivityTimeout)
                    {
                        Log.Info(
                            $"Signing out profile {Profile.Name} after network traffic (to collective) being inactive " +
                            $"for {networkSecondsIdle:F0} seconds."
                        );
                        IdleTimeoutLogout(currentTime);
                    }
                }
            }
        }
        public void Logout(bool removeCredentials, ErrorMessage errorMessage = null)
        {
            Log.Debug($"Logout request with '{removeCredentials}'");
            _removeCredentialsOnLogout = removeCredentials;
            _logoutErrorMessage = errorMessage;
            _queuedState = new DisconnectingState(this);
        }

        public bool IsControllerReachable(CancellationToken cancellationToken)
        {
            try
            {
                // Only an IOException inside the initialization counts as unreachable; it records
                // the time and cleans up the API. Other failures, including cancellation through
                // the token, propagate to the caller.
                Task.Run(() => _controllerApi.Initialize(_loginData.ControllerUrl, _certificateProvider.CaCertificate), cancellationToken).Wait(cancellationToken);
            }
            catch (AggregateException e) when (e.InnerException is IOException)
            {
                UnavailableAt = DateTimeOffset.UtcNow;
                _controllerApi.CleanUp();
                return false;
            }
            return true;
        }

        private void HandleForceProfileSettings(ProfileSettingsContract profileSettings)
        {
            _statusProvider.NotifyOnProfileConfigurationsUpdated(profileSettings, ConfiguringCollectiveIdentifier, true);
        }

        /// <summary>
        /// Get sites from SitesLogic and check relation to entitlement tokens because
        /// only sites with a corresponding token will have extra details to show in the UI.
        /// </summary>
        private void UpdateAvailableSites()
        {
            var sites = _sitesLogic.GetSites();

            // GetSites may return null, which is still passed on to UpdateSites. Sites without an
            // entitlement token get no short name or description and a count of 0.
            sites?.ForEach(
                site =>
                {
                    var entitlementToken = _tokenProvider.GetEntitlementToken(site.Name);

                    site.ShortName = entitlementToken?.SiteInfo.ShortName;
                    site.Description = entitlementToken?.SiteInfo.Description;
                    site.EntitlementCount = entitlementToken?.SiteEntitlements.Entitlements.Count ?? 0;

                });

            SessionDetailsHandler.UpdateSites(sites);
        }

        private void Logout()
        {
            Log.Info("Logging out from gateways and cleaning up.");
            _shouldAutoLogin = false;

            _tokenProvider.CleanUp();
            _platformTools.Pause = false;

            Log.Info("Logout done.");
        }

        /// <summary>
        /// Removes saved state between sessions before login has begun.
        /// </summary>
        private void ClearLoginSettings()
        {
            // ClearCookies and RemoveRememberMe is already called on UI level.
            Log.Info("Removing VPN certificate.");
            _certificateProvider.RemoveClientCertificate(_loginData.ControllerUrl);
            Log.Info("Removing credentials.");
            _secureStorage.RemoveCredentials(_settingsManager.Profile);
            Log.Info("Removing OIDC refresh token.");
            _secureStorage.RemoveOidcRefreshToken(_loginData.IdentityProvider.Name);
        }

        private void HandleDeviceClaimsNeedUpdate()
        {
            // Device claim changes mark the entitlement tokens Expired, while an IP address change
            // below only marks them Expiring.
            _controllerLogic.ResetDeviceClaimUpdateTimer();
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
        }
        private void HandleNetworkSuspend()
        {
            Suspend(byPolicy: true);
        }

        private void HandleNetworkResume()
        {
            Resume();
        }

        private void HandleIpAddressChange()
        {
            _controllerLogic.ResetRetryTimer();
            _controllerLogic.ResetDeviceClaimUpdateTimer();
            _tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
        }

        private void HandleUpdateStateChanged(UpdateClientResult updateResult)
        {
            // Delete the old consumable in any case. If we find the app we didn't update.
            _loginData.Consumables.RemoveAll(consumable => consumable is UpdateClientConsumable);

            var updateClientConsumable = new UpdateClientConsumable(updateResult);
            AddConsumable(updateClientConsumable);
        }

        /// <summary>
        /// If the user action LifeCycle logic has not yet been created the consumable will be added to the consumables
        /// list in the loginData, this data is then transferred to LifeCycle logic once its been initialized.
        /// If the logic has been initialized the consumable will be consumed by it.
        /// </summary>
        /// <param name="updateConsumable">Consumable to add or consume.</param>
        private void AddConsumable(IConsumable updateConsumable)
        {
            // A null lifecycle logic means the session is either not yet logged in or has left
            // LoggedInState. In both cases consumables wait in the login data until the next
            // PrepareState.
            if (_userActionLifeCycleLogic == null)
            {
                _loginData.Consumables.Add(updateConsumable);
            }
            else
            {
                _userActionLifeCycleLogic.Consume(updateConsumable);
            }
        }

        private void HandleAppShortcutLaunched(string uri, string source, bool succeeded)
        {
            if (!succeeded)
            {
                AddConsumable(new UnsupportedShortcutConsumable(source));
            }
        }
        private void HandleSessionDetailsUpdated()
        {
            _statusProvider.SendCurrentState();
        }

        private void HandleSiteUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
        {
            _sitesLogic?.NotifySitesUnreachableUpdated(fallbackSites, unreachableSites);
        }

        /// <summary>
        /// This is NetworkAddressChanged event handler that is default in .NET and not from the NDK!
        /// </summary>
        private void HandleNetworkAddressChanged(object sender, EventArgs args)
        {
            // Network address changes matter only in LoggedInState, where the device network logic
            // exists.
            if (!(_internalState is LoggedInState))
            {
                Log.Debug("Ignoring network change because we haven't logged in yet.");
                return;
            }

            // This is an attempt to resend the DHCP requests since apparently some networks/routers can't handle
            // the burst in network activity that can happen at the going up to the network event.
            _deviceNetworkLogic?.ResetTimeout(3);
        }

        private void HandleNetworkIdleStatus(uint secondsIdle)
        {
            lock (_networkActivityLock)
            {
                // Subtract the seconds idle to get true last activity time (longer ago than current time)
                _lastNetworkActivity = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(secondsIdle);
            }
        }

        private void IdleTimeoutLogout(Time currentTime)
        {
            var rememberMe = (Profile.IdentityProvider as IRememberMe)?.RememberMe ?? false;
            // Credentials are kept if either the app setting or the identity provider's
            // remember-me asks for it. Otherwise the idle logout removes them.
            var holdingOnToCredentials = _statusProvider.AppSettings.KeepCredentials || rememberMe;

            // The after logout message will be shown until user clicks "Connect" again, so tell the user that user inactivity was the reason for logging out.
            Logout(!holdingOnToCredentials, new ErrorMessage(I18NHelper.Localize("Warning.SignOutAfterIdle")));

            if (IsSuspended)
            {
                // Since the user was signed out due to inactivity we need to clean up the standing network resources while the profile is still suspended.
                // Normally when a user connect/resume a (suspended) profile it cleans up earlier runs standing network resources since that happens in processing.
                // But not during logout caused by inactivity events. So we need to trigger cleanup differently now by manually triggering a processing loop.
                Process(currentTime);
            }
        }

        private void HandleEntitlementTokenUpdated(AuthorizationData authorizationData)
        {
            _deviceNetworkLogic?.ResetTimeout();

            var profileSettings = authorizationData.ProfileSettings;
            // Web, Connector and Sso clients never forward profile settings. All other clients
            // forward them, and Headless always applies them as forced.
            switch (_clientType)
            {
                case ClientType.Web:
                case ClientType.Connector:
                case ClientType.Sso:
                    if (profileSettings?.ControlledByAdmin == true)
                    {
                        Log.Info("Client type doesn't support profile configuration. Disregarding.");
                    }
                    break;
                default:
                    var forceState = profileSettings?.Force == true || _clientType == ClientType.Headless;
                    _statusProvider.NotifyOnProfileConfigurationsUpdated(authorizationData.ProfileSettings, ConfiguringCollectiveIdentifier, forceState);
                    break;
            }

            // These values are read from the token provider's current AuthorizationData rather
            // than from the argument. Each setter pushes the state to the UI, so this sends it
            // twice.
            ClientSettings = _tokenProvider.AuthorizationData.ClientSettings;
            HelpUrl = _tokenProvider.AuthorizationData.HelpUrl;

            _settingsManager.UiControllerSettings = UiControllerSettingsContract.FromControllerSettings(ClientSettings);
            if (_clientSettings != null)
            {
                if (_clientSettings.KeepMeSignedIn == Toggle.Disabled)
                {
                    Log.Info("Keep me signed in is disabled by Policy. Deleting persisted credentials if there are any.");
                    _secureStorage.RemoveCredentials(_settingsManager.Profile);
                }

                // RemoteDefault leaves the local auto-SAML and auto-start settings as they are;
                // only an explicit Enabled or Disabled overrides them.
                if (_clientSettings.SamlAutoSignIn != Toggle.RemoteDefault)
                {
                    _statusProvider.SetAutoSaml(_clientSettings.SamlAutoSignIn == Toggle.Enabled);
                }

                if (_clientSettings.AutoStart != Toggle.RemoteDefault)
                {
                    _statusProvider.SetAutoStart(_clientSettings.AutoStart == Toggle.Enabled);
                }
            }

            // We don't want this to go off when simply disposing the app such as for exit. If disposing we can skip this.
            Log.Trace("Client auto-update URL '" + authorizationData.ClientUpdateUrl + "'");
            // An empty update URL returns before the disposing check, so neither path triggers an
            // update.
            if (String.IsNullOrEmpty(authorizationData.ClientUpdateUrl))
            {
                return;
            }

            if (_disposing)
            {
                Log.Debug("Skipping auto-update because disposing");
                return;
            }

            Log.Debug("Found client update URL '" + authorizationData.ClientUpdateUrl + "'");

            _versionUpdateLogic.TriggerVersionUpdate(authorizationData.ClientUpdateUrl, authorizationData.ForceClientUpdate);
        }

        /// <summary>
        /// This method will trigger an update since we rely on the multithreaded state machine process.
        /// </summary>
        public void HandleConnectionStatusChanged()
        {
            _statusProvider.SendCurrentState();
        }

        /// <summary>
        /// The queued state must be applied before processing, so that a logout requested since the
        /// last cycle is handled in this cycle. An InvalidOperationException disposes the
        /// controller and login logic but leaves the internal state unchanged.
        /// </summary>
        public void Process(Time currentTime)
        {
            UpdateToQueuedState();
            try
            {
                _internalState.Process(currentTime);
            }
            catch (InvalidOperationException ex)
            {
                Log.Warn("InvalidOperationException in Session Process: " + ex.Message);
                _controllerLogic?.Dispose();
                _loginLogic?.Dispose();
            }
        }

        /// <summary>
        /// Trigger processing for all sub components of the logic.
        /// </summary>
        /// <param name="currentTime">Current time</param>
        internal void ProcessSubLogic(Time currentTime)
        {
            // When suspended, only device network processing runs, so the disconnect steps already
            // triggered in Suspend are not undone.
            if (!_platformTools.ShouldIBeRunning)
            {
                // If the application is not supposed to be running then ignore processing.
                return;
            }

            // In case the network opinion has been set to down at any time (device or site network monitoring)
            // we trigger a timeout "double tap" of device network logic.
            _deviceNetworkLogic.Process(currentTime);

            // When suspended we don't wan't to trigger further processing (because to disconnect we only want certain steps to be applied)
            if (IsSuspended)
            {
                return;
            }
            // Order per cycle: user actions, controller, VPN driver, site sync, client apps, and
            // finally the sites shown in the UI, so the UI sees this cycle's results.
            _userActionLifeCycleLogic.Process();
            _controllerLogic.Process(currentTime);
            ProcessVpnDriver(currentTime);

            // SiteStatusProvider.GetSitesOnChange() sets and returns true if any change is found and it only returns sites that have changed.
            var sitesChanged = _siteStatusProvider.GetSitesOnChange(out var sites);
            _sitesLogic.SynchronizeSites(sites, sitesChanged, currentTime);
            _clientAppLogic.Process();

            UpdateAvailableSites();
        }

        private void ProcessVpnDriver(Time currentTime)
        {
            try
            {
                _vpnDriverLogic.Process(currentTime);
            }
            catch (ApiVersionIncompatibleException ex)
            {
                Log.Error("Incompatible TUN driver detected. Details: " + ex.Message);
            }
            catch (VpnDriverMalfunctionException ex)
            {
                Log.Error("Error in TUN driver. Error: " + ex.Message);
                // A driver malfunction queues a logout that keeps credentials. An incompatible
                // driver is only logged and the session continues.
                Logout(false, new ErrorMessage(ex.Message));
            }
        }

        /// <summary>
        /// The logout message and the remove-credentials flag are handed to the login logic once
        /// and then reset. Only the first login pass after a disconnect sees them.
        /// </summary>
        internal void ProcessLoggingIn(Time currentTime)
        {
            var loginStatus = _loginLogic.Process(_logoutErrorMessage, _removeCredentialsOnLogout, currentTime);
            _logoutErrorMessage = null;
            _removeCredentialsOnLogout = false;
            if(!loginStatus)
            {
                return;
            }
            Log.Debug("Login finished.");
            UpdateInternalState(new LoggedInState(this, _settingsManager.TimeoutSettings.ConnectingStatusTimeout));
            _deviceNetworkLogic?.Process(currentTime);
            ProcessVpnDriver(currentTime);
            ProcessSubLogic(currentTime);
        }

        /// <summary>
        /// Credentials, certificate, cookies and remember-me are removed before Logout clears the
        /// token provider. ForceKeepMeSignedIn is taken from the current controller settings before
        /// they can change, so the next login still honours the policy. The two SetupLogic calls
        /// are started without being awaited.
        /// </summary>
        internal void ProcessDisconnecting()
        {
            Log.Info("Disconnecting.");
            if (_removeCredentialsOnLogout)
            {
                ClearLoginSettings();

                _platformTools.ClearCookies();
                _statusProvider.AppSettings.Setup.ClearRememberMe();
                // if we are going to remove credentials we also need to remove client cert pin if it exists
                (Profile.IdentityProvider as CertificateProvider)?.SecureCertificate.RemoveCertificatePin();
            }
            Logout();
            // A null value here leaves the keep-me-signed-in choice to the next login.
            _loginData.ForceKeepMeSignedIn = ClientSettings?.KeepMeSignedIn;

            ActionCenter.CleanUp();
            SessionDetailsHandler.CleanUp();
            _statusProvider.SetupLogic.ApplyProfileConfigurationsFromDiskAsync();

            UpdateInternalState(new LoggingInState(this));
            _statusProvider.SetupLogic.RefreshSelectedProfileAsync();
            Log.Debug($"Disconnect complete, internal state '{_internalState}'");
        }

        /// <summary>
        /// The site status provider is created first because the device network, VPN driver, sites
        /// and controller logic are all built on it. Client app logic needs the sites and user
        /// action logic, so the order of these calls matters.
        /// </summary>
        public void PrepareState(IInternalState internalState)
        {
            Log.Debug($"Prepare state '{internalState.PrintClassName()}'");
            switch (internalState)
            {
                case LoggingInState _:
                    _loginLogic = _loginLogicFactory.Create(
                        _loginData,
                        _shouldAutoLogin,
                        _clientType == ClientType.Sso
                    );
                    break;
                case LoggedInState _:
                    _siteStatusProvider = _connectedLogicFactory.CreateSiteStatusProvider(_loginData);
                    _deviceNetworkLogic = _connectedLogicFactory.CreateDeviceNetworkLogic(_siteStatusProvider);
                    _deviceNetworkLogic.Initialize();
                    _deviceNetworkLogic.OnSuspend += HandleNetworkSuspend;
                    _deviceNetworkLogic.OnResume += HandleNetworkResume;
                    _deviceNetworkLogic.OnIpAddressChange += HandleIpAddressChange;

                    _vpnDriverLogic = _connectedLogicFactory.CreateVpnDriverLogic(_siteStatusProvider);
                    _vpnDriverLogic.OnNetworkIdleStatus += HandleNetworkIdleStatus;
                    // The network activity time is reset at login, so the network idle timeout
                    // counts from this session and not from an earlier one.
                    lock (_networkActivityLock)
                    {
                        _lastNetworkActivity = DateTimeOffset.UtcNow;
                    }

                    _userActionLifeCycleLogic = _connectedLogicFactory.CreateUserActionLifeCycleLogic(_loginData);
                    // Consumables queued before login are handed over and then cleared, so they
                    // are not replayed at the next login.
                    _userActionLifeCycleLogic.Consume(_loginData.Consumables);
                    _loginData.Consumables.Clear();

                    _sitesLogic = _connectedLogicFactory.CreateSitesLogic(_tokenProvider, _userActionLifeCycleLogic, _siteStatusProvider);
                    _clientAppLogic = _connectedLogicFactory.CreateClientAppLogic(_tokenProvider, _sitesLogic, _userActionLifeCycleLogic);

                    _clientAppLogic.ParseEntitlementToken(_tokenProvider.AuthorizationData.SiteEntitlements);

                    _controllerLogic = _connectedLogicFactory.CreateControllerLogic(_loginData, _userActionLifeCycleLogic, _siteStatusProvider);
                    _controllerLogic.OnLogout += Logout;
                    _siteStatusProvider.UpdateSiteConfig();
                    break;
            }
        }

        /// <summary>
        /// Leaving LoggedInState disposes only the controller and user action logic. Device
        /// network, VPN driver, site status, sites and client app logic stay alive through
        /// DisconnectingState and are released only when that state is discarded. Setting
        /// _userActionLifeCycleLogic to null makes AddConsumable fall back to the login data list
        /// again.
        /// </summary>
        public void DiscardState(IInternalState internalState)
        {
            Log.Debug($"Discard state '{internalState.PrintClassName()}'");
            switch (internalState)
            {
                case LoggingInState _:
                    _loginLogic = null;
                    break;
                case LoggedInState _:
                    _controllerLogic.Dispose();
                    _userActionLifeCycleLogic.Dispose();
                    _userActionLifeCycleLogic = null;
                    _controllerLogic.OnLogout -= Logout;
                    _vpnDriverLogic.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
                    break;
                case DisconnectingState _:
                    _deviceNetworkLogic.OnSuspend -= HandleNetworkSuspend;
                    _deviceNetworkLogic.OnResume -= HandleNetworkResume;
                    _deviceNetworkLogic.OnIpAddressChange -= HandleIpAddressChange;
                    _deviceNetworkLogic = null;
                    _vpnDriverLogic.Dispose();
                    _vpnDriverLogic = null;
                    _siteStatusProvider.Dispose();
                    _siteStatusProvider = null;
                    _sitesLogic.Dispose();
                    _sitesLogic = null;
                    _clientAppLogic.Dispose();
                    _clientAppLogic = null;
                    break;
            }
        }

        public void LogExtraInfo(string systemTempDir)
        {
            // Overwrites any existing entitlements.json in the given directory.
            var data = SessionDetailsHandler.GetEntitlementsContracts().ToJson(Serializer.IndentedJson);
            File.WriteAllText(Path.Combine(systemTempDir, "entitlements.json"), data);
            _vpnDriverLogic?.LogExtraInfo();
        }
        /// <summary>
        /// Logout only queues a DisconnectingState. It is applied here, at the start of the next
        /// Process call, so every state change happens on the processing loop and not on the thread
        /// that asked for the logout.
        /// </summary>
        private void UpdateToQueuedState()
        {
            if (_queuedState == null)
            {
                return;
            }

            Log.Debug($"Queued state '{_queuedState}' ({Profile.ToLogString()})");
            UpdateInternalState(_queuedState);
            _queuedState = null;
        }

        /// <summary>
        /// A state change takes effect only when the current state's DoTransition accepts it; a
        /// rejected state is dropped without a log entry. The log line runs before the assignment,
        /// so "prev" is still the outgoing state.
        /// </summary>
        private void UpdateInternalState(SessionLogicState newState)
        {
            if (!_internalState.DoTransition(newState))
            {
                return;
            }

            Log.Info($"NewLogicState '{newState}', prev '{_internalState}' ({Profile.ToLogString()})");
            _internalState = newState;
        }
    }
}

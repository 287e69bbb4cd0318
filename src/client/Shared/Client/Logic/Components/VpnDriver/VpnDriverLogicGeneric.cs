/*
 * Drives the VPN driver from a periodic logic loop. Process is called with the current time;
 * whenever the reconnect retry timer has timed out it runs ProcessInternal, which connects when
 * prerequisites allow, pushes the log level, syncs or closes the driver according to the
 * prerequisites, applies site statuses and reports disconnected gateways. Driver events arrive
 * through handlers that ignore everything while the session is suspended. Site updates are parked
 * in _updatedSites under a lock on the site status provider and applied on the next pass. Status
 * becomes Idle only after a successful pass with the driver in sync, and Dispose unhooks every
 * handler and closes the driver.
 */
using System;
using System.IO;
using System.Linq;
using Shared.Base.Types;
using Shared.Base.Exceptions;
using Shared.Client.Logic.Components.Gateway;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc;
using Shared.Debug;
using Shared.Extensions;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public class VpnDriverLogic
    {
        public event VpnDriverSettingsChangedDelegate OnVpnStatusUpdated;
        public event NetworkIdleStatusDelegate OnNetworkIdleStatus;
        /// <summary>
        /// Mirrors the last connection event; it starts false, so site updates are ignored until
        /// the driver reports a connection.
        /// </summary>
        private bool _connected;
        private string? _ipV4;
        private string? _ipV6;

        public LogicStatus Status { get; private set; }

        private readonly IVpnDriver _vpnDriver;
        private readonly RetryTimer _vpnDriverReconnectRetryTimer;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly string _debugName;

        /// <summary>
        /// Set on each new connection and on log-level changes, and cleared only after SetLogLevel
        /// returns, so a failed push is retried on a later pass.
        /// </summary>
        private bool _trySetLogLevel;
        /// <summary>
        /// Lets the close below run once each time the prerequisites stop being met after having
        /// been met, so a reconnect does not close again.
        /// </summary>
        private bool _canUnDeploy;
        /// <summary>
        /// Hand-off slot from driver event threads to the loop; only the newest pending update is
        /// kept, and all access is under lock(_siteStatusProvider).
        /// </summary>
        private Sites.Types.Sites _updatedSites;

        public VpnDriverLogic(IVpnDriver vpnDriver, RetryTimer reconnectRetryTimer, ISiteStatusProvider siteStatusProvider, ICertificateProvider certificateProvider)
        {
            Status = LogicStatus.Working;
            _debugName = vpnDriver.DriverName;
            _vpnDriver = vpnDriver;
            _vpnDriverReconnectRetryTimer = reconnectRetryTimer;
            // The timer starts with the same Inactive behaviour that Process restores after each
            // successful pass.
            _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
            _siteStatusProvider = siteStatusProvider;
            _certificateProvider = certificateProvider;

            _vpnDriver.OnSiteStatusChanged += HandleOnSiteStatusesChanged;
            _vpnDriver.OnError += HandleError;
            _vpnDriver.OnConnectionChanged += VpnDriverOnConnectionChanged;
            _vpnDriver.OnNetworkIdleStatus += HandleNetworkIdleStatus;
            _siteStatusProvider.OnSiteConfigUpdated += HandleOnSiteConfigUpdated;

            Log.OnLogLevelChanged += HandleLogLevelChanged;
        }

        public void Dispose()
        {
            _vpnDriver.OnSiteStatusChanged -= HandleOnSiteStatusesChanged;
            _vpnDriver.OnError -= HandleError;
            _vpnDriver.OnConnectionChanged -= VpnDriverOnConnectionChanged;
            _vpnDriver.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
            _siteStatusProvider.OnSiteConfigUpdated -= HandleOnSiteConfigUpdated;
            Log.OnLogLevelChanged -= HandleLogLevelChanged;

            Log.Info(_debugName.CreateCallerLog("Closing connection."));
            _vpnDriver.Close();
        }

        public void Process(Time currentTime)
        {
            // Working is set on every call, even when the timer has not timed out, so Idle lasts
            // only until the next call.
            Status = LogicStatus.Working;

            if (!_vpnDriverReconnectRetryTimer.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                // Restarted before the work, so the next attempt is timed from now whether this
                // pass succeeds or throws.
                _vpnDriverReconnectRetryTimer.RestartTimer(currentTime);

                if (ProcessInternal())
                {
                    _vpnDriverReconnectRetryTimer.TimeoutBehavior = RetryTimer.Behavior.Inactive;
                    if(!_vpnDriver.OutOfSync)
                    {
                        Status = LogicStatus.Idle;
                    }
                }
            }
            catch (IOException exception)
            {
                // IOException and RpcException are logged and swallowed and leave Status Working;
                // the FormatException and NotImplementedException cases below instead leave
                // Process as ApiVersionIncompatibleException with the original as inner exception.
                Log.Error(_debugName.CreateCallerLog($"Connection failed. Reason '{exception.Message}'."));
            }
            catch (RpcException exception)
            {
                Log.Debug(_debugName.CreateCallerLog($"Unexpected RPC error received. Error '{exception.RpcError}'."));
            }
            catch (FormatException exception)
            {
                // Sometimes nethelper fails to deserialize because new site config files are incompatible with
                // the ones stored on the disk
                throw new ApiVersionIncompatibleException(exception.Message, exception);
            }
            catch (NotImplementedException exception)
            {
                // Sometimes nethelper fails to deserialize because new site config files are incompatible with
                // the ones stored on the disk
                throw new ApiVersionIncompatibleException(exception.Message, exception);
            }
        }

        public void LogExtraInfo()
        {
            _vpnDriver.LogExtraInfo();
        }

        private bool ProcessInternal()
        {
            if (!_vpnDriver.Connected)
            {
                // Without a connection and with unmet prerequisites, the pass counts as successful
                // without connecting.
                if (!_siteStatusProvider.ArePrerequisitesFulfilled())
                {
                    return true;
                }
                
                Log.Info(_debugName.CreateCallerLog("Connecting."));
                _vpnDriver.Connect();
                // Each fresh connection gets the current log level pushed on this same pass.
                _trySetLogLevel = true;
            }

            if (_trySetLogLevel)
            {
                Log.Info(_debugName.CreateCallerLog($"Setting log level to '{Log.Level}'."));
                _vpnDriver.SetLogLevel(Log.Level);
                _trySetLogLevel = false;
            }

            // Checked again after connecting: when unmet, the driver is closed once; when met, the
            // close is rearmed and the config synced.
            if (!_siteStatusProvider.ArePrerequisitesFulfilled())
            {
                // We only want to undeploy *once* per authentication, otherwise we will undeploy
                // again after a reconnect.
                if (_canUnDeploy)
                {
                    Log.Info(_debugName.CreateCallerLog("Closing connection - waiting for prerequisites (re-authenticate || VPN certificate || Suspend)."));
                    _vpnDriver.Close();
                    _canUnDeploy = false;
                }
            }
            else
            {
                _canUnDeploy = true;

                // Even if we currently have a connection, we might not have deployed the site config
                // yet. So make sure that we are *always* in sync with the driver
                if (_vpnDriver.Connected && _siteStatusProvider.SiteConfig != null)
                {
                    // Runs on every connected pass with a config, not only after a change.
                    _vpnDriver.SynchronizeSiteConfig(_siteStatusProvider.SiteConfig);
                }
            }

            // The same lock as the event handler, so a racing update is either applied here or
            // kept for the next pass.
            lock (_siteStatusProvider)
            {
                // Process statuses from driver
                if (_updatedSites != null)
                {
                    Log.Debug(_debugName.CreateCallerLog("Applying site updates from the driver."));
                    _siteStatusProvider.Sites = _updatedSites;
                    _updatedSites = null;
                }
            }

            // Only a non-empty list is passed on to the driver.
            var disconnectedSites = _siteStatusProvider.PopDisconnectedSites();
            if (disconnectedSites.Count > 0)
            {
                // Handle disconnected sites
                _vpnDriver.GatewayDisconnected(disconnectedSites);
            }

            return true;
        }

        void HandleError(VpnErrorCode code, string message)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring driver error because this session is suspended");
                return;
            }
            Log.Warn(_debugName.CreateCallerLog($"Error: '{code}'. Message: {message}"));
            // A bad client certificate requests a VPN certificate renewal, unless a CA certificate
            // update is already pending, which is not overwritten.
            if (code.IsBadClientCertificate() && _certificateProvider.CertificationForceUpdate != CertificationForceUpdate.NextCaCert)
            {
                Log.Info(_debugName.CreateCallerLog($"Rejected the VPN certificate with '{message}'. Will renew it."));
                _certificateProvider.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
            }
        }

        private void HandleNetworkIdleStatus(uint secondsIdle)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring idle timeout update because this session is suspended");
                return;
            }
            OnNetworkIdleStatus?.Invoke(secondsIdle);
        }

        void HandleOnSiteStatusesChanged(Sites.Types.Sites sites, string ip4, string ip6)
        {
            if (_siteStatusProvider.Suspended)
            {
               Log.Debug("Ignoring site update because this session is suspended");
               return;
            }
            if (!_connected)
            {
                // The first poll operation after the driver disconnect will return empty results because
                // they are returned with the connection-closing response (so, the 'close' RPC will fail,
                // but return the state that the driver was closing with first).
                Log.Debug("Ignoring site update because driver disconnect is ongoing");
                return;
            }

            var summary = string.Join(";", sites.Statuses);
            Log.Debug(_debugName.CreateCallerLog($"Statuses: '{summary}'"));

            // Hand these off to the logic loop
            lock (_siteStatusProvider)
            {
                if (_updatedSites != null)
                {
                    // So close to each other that they overrode before processed in the sitestatusprovider thread
                    Log.Debug("Got new sites updated. Ignoring queued.");
                }
                _updatedSites = sites;
            }

            // The addresses are stored so that later connection events can report them alongside
            // the state.
            _ipV4 = ip4;
            _ipV6 = ip6;
            OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
        }

        private void HandleOnSiteConfigUpdated(SiteConfig siteConfig)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring site config update because this session is suspended");
                return;
            }
            Status = LogicStatus.Working;
        }

        private void VpnDriverOnConnectionChanged(bool connected)
        {
            if (_siteStatusProvider.Suspended)
            {
                Log.Debug("Ignoring driver connection update because this session is suspended");
                return;
            }
            if (!connected)
            {
                // Pending updates are dropped and all sites marked disconnected under the same
                // lock, so a queued update cannot bring back old statuses.
                lock (_siteStatusProvider)
                {
                    _updatedSites = null;
                    _siteStatusProvider.SetAllSitesDisconnected();
                }
            }

            _connected = connected;
            OnVpnStatusUpdated?.Invoke(_connected, _ipV4, _ipV6);
        }

        void HandleLogLevelChanged(LogLevel logLevel)
        {
            // Only sets a flag; the new level reaches the driver on the next pass where the retry
            // timer has timed out.
            _trySetLogLevel = true;
        }

        public delegate void VpnDriverSettingsChangedDelegate(bool connected, string? ipV4, string ipV6);
        public delegate void NetworkIdleStatusDelegate(uint secondsIdle);
    }
}

/*
 * Accepts incoming UI connections, wraps each in a live app and tracks them, with at most one at a
 * time holding the main role. The main slot is claimed under the list lock when a connection
 * arrives and freed when that main connection disconnects. Freeing it can arm a one-shot shutdown
 * timer, which the next main connection cancels. Dispose stops the timer and, when asked, disposes
 * every tracked connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Utility.Thread;

namespace Shared.Client.App.Connection
{
    public class LiveAppHandler
    {
        /// <summary>
        /// Guarded by the lock on _connections; true means the next connection outside limited-RPC
        /// mode becomes main.
        /// </summary>
        private bool _mainConnectionAvailable = true;

        private bool _disposing;

        private readonly List<EmpowerLiveApp> _connections = new();
        private Timer? _delayTimer;
        private readonly EmpowerLiveAppFactory _empowerLiveAppFactory;
        private readonly bool _quitOnConnectionLost;
        private readonly Action _requestShutdown;
        private readonly bool _useLimitedRpc;

        public LiveAppHandler(EmpowerLiveAppFactory empowerLiveAppFactory, bool quitOnConnectionLost, Action requestShutdown, bool useLimitedRpc = false)
        {
            _empowerLiveAppFactory = empowerLiveAppFactory;
            _quitOnConnectionLost = quitOnConnectionLost;
            _requestShutdown = requestShutdown;
            _useLimitedRpc = useLimitedRpc;
        }

        public IDisposable CreateLiveApp(ITextMessageCommunication communication)
        {
            bool isMain;
            lock (_connections)
            {
                // In limited-RPC mode no connection is ever main, so teardown never frees the slot
                // or arms the shutdown timer.
                isMain = !_useLimitedRpc && _mainConnectionAvailable;

                if (isMain)
                {
                    _mainConnectionAvailable = false;
                    _delayTimer?.Dispose();
                    _delayTimer = null;
                }
            }
            Log.Debug($"New incoming connection is main? '{isMain}'");

            // The live app is built and started outside the lock; its disconnect handler is
            // attached before Start, so an early disconnect still reaches TearDownLiveApp.
            var liveApp = _empowerLiveAppFactory.Create(communication, isMain);
            StartLiveAppConnection(liveApp);
            return liveApp;
        }

        private void StartLiveAppConnection(EmpowerLiveApp liveApp)
        {
            lock (_connections)
            {
                _connections.Add(liveApp);
            }

            StartConnectionWorker(liveApp);
            Log.Info("UI has connected to service.");
        }


        private void StartConnectionWorker(EmpowerLiveApp liveApp)
        {
            liveApp.OnDisconnect += () =>
            {
                var connectionType = liveApp.IsMainConnection ? "main connection" : "connection";
                Log.Info($"UI {connectionType} has disconnected.");
                TearDownLiveApp(liveApp);
            };
            liveApp.Start();
        }

        private void TearDownLiveApp(EmpowerLiveApp liveApp)
        {
            // During disposal the entry is left in the list, and KillConnections clears the list
            // after disposing each connection.
            if (!_disposing)
            {
                lock (_connections)
                {
                    _connections.Remove(liveApp);
                }
            }

            // Non-main connections are only removed from the list here; this method does not
            // dispose them.
            if (!liveApp.IsMainConnection)
            {
                return;
            }

            Log.Debug("Removing main connection");

            lock (_connections)
            {
                _mainConnectionAvailable = true;

                // With quit-on-loss set, losing the main connection outside disposal starts the
                // countdown; a new main connection within it disposes the timer in CreateLiveApp.
                if (_quitOnConnectionLost && !_disposing)
                {
                    DelayedShutdown();
                }
            }

            liveApp.Dispose();
        }

        private void DelayedShutdown()
        {
            Log.Info("Lost connection to UI. Will shut down client in 10s if no new connection is established.");
            // One-shot timer, first due after 10 * 1000 = 10000 ms; Timeout.Infinite as the period
            // means it never repeats.
            _delayTimer = new Timer(_ =>
            {
                Log.Info("Shutting down the service because the UI connection is lost.");
                _requestShutdown.Invoke();
            }, null, 10 * 1000, Timeout.Infinite);
        }

        public void Dispose(bool killConnections)
        {
            _disposing = true;
            lock (_connections)
            {
                _delayTimer?.Dispose();
                _delayTimer = null;
            }

            if (killConnections)
            {
                KillConnections();
            }
        }

        private void KillConnections()
        {
            lock (_connections)
            {
                foreach (var connection in _connections)
                {
                    connection.Dispose();
                }
                _connections.Clear();
            }
        }
    }
}

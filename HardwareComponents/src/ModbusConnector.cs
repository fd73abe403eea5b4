/*
 * Keeps a Modbus client connected. StartConnecting tries once; a failed attempt or a reported
 * connection error stops polling, sets an error on the client and starts a one-shot 30-second
 * timer whose handler tries again. Success clears the errors, marks the client connected, starts
 * polling and raises Connected. The retry flag and timer starts are guarded by
 * _connectingTimerLock. Call SetClient and SetLogger first, because several paths use _logger
 * without a null check.
 */
using System;
using HardwareComponentsShared.Events;
using HardwareComponentsShared.Exceptions;
using log4net;
using HardwareComponentsShared.Interfaces;
using Timers;

namespace HardwareComponents
{
    public class ModbusConnector : IModbusConnector
    {
        private bool _disposed;
        private ILog _logger;
        private IModbusConnectorClient _client;

        #region Client Polling Timer
        /// <summary>
        /// Set only when the constructor created the timer itself; Dispose disposes only such a
        /// timer, while an injected one is just stopped and unhooked.
        /// </summary>
        private readonly bool _timerOwner;
        private ITimer _connectingTimer;
        /// <summary>
        /// True from a detected failure until the next successful connect; ConnectionErrorOccurred
        /// uses it so that repeated errors within one outage only log.
        /// </summary>
        private bool _reconnecting;
        private readonly object _connectingTimerLock = new object();
        #endregion

        public ModbusConnector(ITimer connectingTimer = null)
        {
            if (connectingTimer == null)
            {
                _connectingTimer = new Timer();
                _timerOwner = true;
            }
            else
            {
                _connectingTimer = connectingTimer;
            }

            ConfigureTimer();
        }

        public void SetClient(IModbusConnectorClient client)
        {
            _client = client;
        }

        public void SetLogger(ILog logger)
        {
            _logger = logger;
        }

        public bool StartConnecting()
        {
            return ReStartConnecting();
        }

        public void ConnectionErrorOccurred()
        {
            lock (_connectingTimerLock)
            {
                // Within an outage, later reports only log; the first report marks the client
                // disconnected, stops polling and arms the timer.
                if (_reconnecting)
                {
                    _logger.Debug("Connection to the charge point still unavailable. Will reconnect in 30s.");
                    return;
                }

                _logger.Error("Connection to charge point lost. Try reconnection every 30s.");

                _client.SetConnected(false);
                _client.StopPolling();

                _reconnecting = true;
                _connectingTimer?.Start();
            }

            // These calls run after the lock is released, so event handlers do not run while it is
            // held.
            _client.CallOnConnectedChanged(ConnectedEventArgs.ConnectedState.Disconnected);
            _client.SetNotReachableError();
        }

        #region Handling timer

        private void ConfigureTimer()
        {
            // With AutoReset off, the timer fires once per Start; every failure path restarts it
            // explicitly.
            _connectingTimer.AutoReset = false;
            _connectingTimer.Interval = TimeSpan.FromSeconds(30).TotalMilliseconds; // retry every 30 seconds, adapt as you like
            _connectingTimer.Elapsed += ConnectingTimerElapsed;
        }

        #endregion

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _logger.Debug("Called ModbusConnector Dispose.");
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// After this runs, _connectingTimer is null, so the ?. calls in the retry paths become
        /// no-ops and no further attempts are scheduled.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                //unregister from the timer
                if (_connectingTimer != null)
                {
                    _connectingTimer.Elapsed -= ConnectingTimerElapsed;
                    _connectingTimer.Stop();
                }

                if (_timerOwner)
                {
                    _logger.Debug("Call ConnectingTimer Dispose.");
                    _connectingTimer?.Dispose();
                }
                _connectingTimer = null;
            }

            _disposed = true;
        }

        private void ConnectingTimerElapsed(object source, System.Timers.ElapsedEventArgs e)
        {
            _connectingTimer?.Stop();
            // Any exception other than the two handled in ReStartConnecting reaches this catch,
            // which rearms the timer so that retrying continues.
            try
            {
                ReStartConnecting();
            }
            catch (Exception ex)
            {
                // An unexpected failure schedules another attempt as well.
                _logger?.Error($"Failed to reconnect to charge point: {ex}");
                lock (_connectingTimerLock)
                {
                    _connectingTimer?.Start();
                }
            }
        }

        private bool ReStartConnecting()
        {
            if (_client == null)
            {
                _logger.Error("No client configured.");
                return false;
            }

            lock (_connectingTimerLock)
            {
                try
                {
                    // Connections are rebuilt before the availability check, and the type of
                    // exception the check throws picks the branch below; other exception types
                    // propagate to the caller.
                    _client.ReInitIpConnections();
                    _client.CheckComponentAvailability();
                }
                catch (ComponentNotReachableException ex)
                {
                    // can't connect to the charge point try again in x seconds
                    _logger?.Debug($"Failed to connect to charge point: {ex}");

                    // For an unreachable device, the not-reachable error is set and polling stops,
                    // but SetConnected and CallOnConnectedChanged are not called here.
                    _client.SetNotReachableError();
                    _client.StopPolling();

                    _reconnecting = true;
                    _connectingTimer?.Start();

                    // stop process here
                    return false;
                }
                catch (ComponentNotIdentifiableException exIdentify)
                {
                    // The device is reachable but is the wrong component: the not-reachable error
                    // is cleared, the client is marked disconnected with a Disconnected event, and
                    // the wrong-component error is set.
                    _client.UnsetNotReachableError();
                    
                    _logger?.Debug($"Failed to identify charge point: {exIdentify}");
                    _logger?.Error("Could not identify configured charge point. Try every 30s.");

                    _client.SetConnected(false);
                    _client.StopPolling();

                    _reconnecting = true;
                    _connectingTimer?.Start();

                    _client.CallOnConnectedChanged(ConnectedEventArgs.ConnectedState.Disconnected);

                    _client.SetWrongComponentError();

                    // stop process here
                    return false;
                }

                // Success clears both errors and the retry flag inside the lock; polling and the
                // Connected event follow outside it.
                _client.UnsetNotReachableError();
                _client.UnsetWrongComponentError();

                _client.SetConnected(true);
                _reconnecting = false;
            }

            _client.StartPolling();
            _client.CallOnConnectedChanged(ConnectedEventArgs.ConnectedState.Connected);
            return true;
        }
    }
}

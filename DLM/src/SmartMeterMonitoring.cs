/*
 * Tracks whether the smart meter is alive using a repeating timer. A heartbeat stops the timer,
 * marks the meter alive, runs a check and restarts the timer; each timer tick also runs a check. A
 * check reports a state only on the first check or when it differs from the last report, then
 * clears the alive flag. The event is raised outside the lock.
 */
using System;
using System.Timers;
using DLM.Events;
using DLM.Interfaces;
using log4net;
using Timer = Timers.Timer;

namespace DLM
{
    public class SmartMeterMonitoring : ISmartMeterMonitoring
    {
        /// <summary>
        /// Logs under SmartMeterManager's logger name, so its output shares that category.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof (SmartMeterManager).FullName);
        private readonly object _accessLock = new object();
        private readonly Timers.ITimer _heartbeatTimer;
        /// <summary>
        /// Set by each heartbeat and cleared by each check.
        /// </summary>
        private bool _alive;
        /// <summary>
        /// Last reported state; null until the first check, which therefore always raises an event.
        /// </summary>
        private bool? _lastAlive;

        public SmartMeterMonitoring() : this(new Timer())
        {
        }

        public SmartMeterMonitoring(Timers.ITimer timer)
        {
            _heartbeatTimer = timer;
        }

        /// <summary>
        /// Must run before StartMonitoring; each call adds another Elapsed handler.
        /// </summary>
        public void Configure(TimeSpan timeout)
        {
            _heartbeatTimer.Interval = timeout.TotalMilliseconds;
            _heartbeatTimer.Elapsed += CheckHeartbeatStatusTimerCallback;
            _heartbeatTimer.AutoReset = true;
            Logger.Info(string.Format("Smart meter monitoring timeout set to {0}", timeout));
        }

        public void StartMonitoring()
        {
            Logger.Info("Start smart meter monitoring");
            _heartbeatTimer.Start();
        }

        public void NotifyHeartbeat()
        {
            Action heartbeatStateChangedCallback = null;
            lock (_accessLock)
            {
                Logger.Debug("Heartbeat received");
                // Restarting the timer under the lock moves the next tick a full timeout past this
                // heartbeat. The nested lock in CheckHeartbeatStatus is re-entrant for this
                // thread.
                _heartbeatTimer.Stop();
                _alive = true;
                heartbeatStateChangedCallback = CheckHeartbeatStatus();
                _heartbeatTimer.Start();
            }

            // Raised after the lock is released, so handlers run without holding it.
            if (heartbeatStateChangedCallback != null)
                heartbeatStateChangedCallback();
        }

        private void CheckHeartbeatStatusTimerCallback(object sender, ElapsedEventArgs args)
        {
            var handler = CheckHeartbeatStatus();
            if (handler != null)
                handler();
        }

        /// <summary>
        /// Example: a heartbeat sets _alive, and the check reports Alive and clears it. If the next
        /// tick finds no new heartbeat, false differs from true and Dead is reported; later ticks
        /// stay Dead silently.
        /// </summary>
        private Action CheckHeartbeatStatus()
        {
            lock (_accessLock)
            {
                SmartMeterLifeStateEventArgs eventArgs = null;

                Logger.Debug("Checking live state...");

                if (_lastAlive == null || _alive != _lastAlive.Value)
                {
                    _lastAlive = _alive;

                    if (_alive)
                    {
                        eventArgs = new SmartMeterLifeStateEventArgs(SmartMeterState.Alive);
                        Logger.Info("Smart meter alive");
                    }
                    else
                    {
                        eventArgs = new SmartMeterLifeStateEventArgs(SmartMeterState.Dead);
                        Logger.Warn("Smart meter dead");
                    }
                }
                else
                {
                    Logger.Debug("   ...still " + (_alive ? "alive" : "dead"));
                }

                _alive = false;

                // Returns a deferred call instead of raising, so callers can invoke it outside the
                // lock; returns null when nothing changed.
                return eventArgs != null ? () => OnSmartMeterLifeStateChanged(eventArgs) : (Action) null;
            }
        }

        public event EventHandler<SmartMeterLifeStateEventArgs> SmartMeterLifeStateChanged;

        protected virtual void OnSmartMeterLifeStateChanged(SmartMeterLifeStateEventArgs smartMeterLifeStateEventArgs)
        {
            var handler = SmartMeterLifeStateChanged;
            if (handler != null) handler(this, smartMeterLifeStateEventArgs);
        }

        public void Dispose()
        {
            _heartbeatTimer.Stop();
            _heartbeatTimer.Dispose();
        }
    }
}

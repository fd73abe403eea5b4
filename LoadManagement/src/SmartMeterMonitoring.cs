/*
 * Checks that smart meter heartbeats arrive at least once per timeout and reports Alive and Dead
 * transitions. A repeating timer and NotifyHeartbeat run the same check under one lock. Each check
 * compares the alive flag with the last reported state and then clears the flag, so an interval
 * with no heartbeat becomes Dead at the next timer tick. Events are raised only on a change, the
 * first check always reports, and events are raised after the lock is released. Configure must run
 * before StartMonitoring so the timer has its interval and callback.
 */
using System;
using System.Timers;
using LoadManagement.Events;
using LoadManagement.Interfaces;
using log4net;
using Timers;

namespace LoadManagement
{
    /// <inheritdoc />
    public class SmartMeterMonitoring : ISmartMeterMonitoring
    {
        /// <summary>
        /// Logs under SmartMeterManager's type name, so these entries appear under that logger.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(SmartMeterManager).FullName);

        private readonly ITimer _heartbeatTimer;

        /// <summary>
        /// Guards _alive and _lastAlive, which both the timer callback and heartbeat callers read
        /// and write.
        /// </summary>
        private readonly object _accessLock = new object();

        /// <summary>
        /// Set by a heartbeat and cleared by every check, so it means a heartbeat was seen since
        /// the last check.
        /// </summary>
        private bool _alive;

        /// <summary>
        /// Last reported state; null until the first check, so that check always raises an event.
        /// </summary>
        private bool? _lastAlive;

        public SmartMeterMonitoring() : this(new Timers.Timer())
        { }

        public SmartMeterMonitoring(ITimer timer)
        {
            _heartbeatTimer = timer;
        }

        /// <inheritdoc />
        public void Configure(TimeSpan timeout)
        {
            // The interval is in milliseconds, for example 5000 for a 5 second timeout; AutoReset
            // keeps the check repeating every interval.
            _heartbeatTimer.Interval = timeout.TotalMilliseconds;
            _heartbeatTimer.Elapsed += CheckHeartbeatStatusTimerCallback;
            _heartbeatTimer.AutoReset = true;

            Logger.Info($"Smart meter monitoring timeout set to {timeout}");
        }

        /// <inheritdoc />
        public void StartMonitoring()
        {
            Logger.Info("Start smart meter monitoring");
            _heartbeatTimer.Start();
        }

        /// <inheritdoc />
        public void NotifyHeartbeat()
        {
            Action unlockAndSendLifeState;

            lock (_accessLock)
            {
                Logger.Debug("Heartbeat received");

                // Stopping and restarting the timer restarts the timeout window, so the next timer
                // check comes a full interval after this heartbeat. This also starts the timer if
                // StartMonitoring has not run.
                _heartbeatTimer.Stop();
                _alive = true;

                // Checks immediately so a Dead to Alive change is reported at once. The check
                // clears _alive again, so the next tick needs another heartbeat. Nested locking
                // here is allowed because C# locks are reentrant on the same thread.
                unlockAndSendLifeState = CheckHeartbeatStatus();

                _heartbeatTimer.Start();
            }

            // Raised outside the lock so handlers cannot block the timer callback or other
            // heartbeats while they run.
            unlockAndSendLifeState?.Invoke();
        }

        /// <summary>
        /// Event is triggered when the <see cref="_heartbeatTimer"/> elapses.
        /// </summary>
        private void CheckHeartbeatStatusTimerCallback(object sender, ElapsedEventArgs args)
        {
            CheckHeartbeatStatus()?.Invoke();
        }

        /// <returns>a callback that can be called without holding the <see cref="_accessLock"/>, or null</returns>
        private Action CheckHeartbeatStatus()
        {
            lock (_accessLock)
            {
                SmartMeterLifeStateEventArgs state = null;

                Logger.Debug($"Checking live state...");

                // Example: the first check after a heartbeat finds _lastAlive null and reports
                // Alive. The next tick without a heartbeat finds false against true and reports
                // Dead. Later ticks find false equal to false and only log.
                if (!_lastAlive.HasValue || _alive != _lastAlive.Value)
                {
                    _lastAlive = _alive;

                    if (_alive)
                    {
                        state = new SmartMeterLifeStateEventArgs(SmartMeterState.Alive);
                        Logger.Info("Smart meter alive");
                    }
                    else
                    {
                        state = new SmartMeterLifeStateEventArgs(SmartMeterState.Dead);
                        Logger.Warn("Smart meter dead");
                    }
                }
                else
                {
                    Logger.Debug(@"   ...still " + (_alive ? "alive" : "dead"));
                }

                // Cleared on every check, whether the state changed or not, so staying Alive needs
                // a fresh heartbeat before each tick.
                _alive = false;

                if (state != null)
                {
                    // The event args are built inside the lock, but the handler call is left to
                    // the caller to run after releasing it.
                    return () => OnSmartMeterLifeStateChanged(state);
                }

                return null;
            }
        }

        /// <inheritdoc />
        public event EventHandler<SmartMeterLifeStateEventArgs> SmartMeterLifeStateChanged;

        protected virtual void OnSmartMeterLifeStateChanged(SmartMeterLifeStateEventArgs smartMeterLifeStateEventArgs)
        {
            SmartMeterLifeStateChanged?.Invoke(this, smartMeterLifeStateEventArgs);
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Stops the timer before disposing it; the Elapsed handler is not removed.
            _heartbeatTimer.Stop();
            _heartbeatTimer.Dispose();
        }
    }
}

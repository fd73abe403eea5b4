/*
 * Combines an external interruption signal and a delayed overcurrent warning for one slot into a
 * single Interrupted or Continued state. An Active overcurrent starts a one-shot timer of ten
 * seconds divided by the time scaling ratio. The overcurrent counts only if the timer expires
 * while the warning is still pending. Inactive stops the timer and clears the overcurrent at once.
 * The state is worked out under a lock, and the event is raised after release, only when the
 * combined state differs from the last one raised.
 */
using System;
using System.Timers;
using HardwareComponents.ChargePoints;
using LoadManagement.Enums;
using LoadManagement.Events;
using LoadManagement.Interfaces;
using log4net;
using Timers;

namespace LoadManagement
{
    public class InterruptionManager : IInterruptionManager
    {
        private readonly ILog _logger;
        private readonly object _accessLock = new object();

        private bool _knxInterruption;
        private bool _overCurrent;
        private bool _overCurrentPending;

        /// <summary>
        /// Null until the first evaluation, so the first evaluation raises an event even when the
        /// state is Continued.
        /// </summary>
        private bool? _lastInterruptionState;
        private ITimer _delayTimer;

        public InterruptionManager(uint slot, ITimer delayTimer, double timeScalingRatio)
        {
            _logger = LogManager.GetLogger($"{GetType().FullName}[{slot}]: ");

            _delayTimer = delayTimer;
            // E.g. a ratio of 2 gives a 5 s delay, or 5000 ms. With AutoReset set to false, each
            // Start fires at most once.
            delayTimer.Interval = TimeSpan.FromSeconds(10.0 / timeScalingRatio).TotalMilliseconds;
            delayTimer.AutoReset = false;
            delayTimer.Elapsed += DelayExpired;
        }

        #region IDisposable
        /// <summary>
        /// Stops the delay and detaches the handler. The timer object itself is not disposed here.
        /// </summary>
        public void Dispose()
        {
            _delayTimer.Stop();
            _delayTimer.Elapsed -= DelayExpired;
        }
        #endregion

        public void KnxInterrupt(InterruptionState interruption)
        {
            Action ev = null;
            lock (_accessLock)
            {
                _knxInterruption = interruption == InterruptionState.Interrupted;
                ev = EvaluateInterruption();
            }

            ev?.Invoke();
        }

        public void OvercurrentWarning(OvercurrentState overcurrentState)
        {
            Action ev = null;
            lock (_accessLock)
            {
                switch (overcurrentState)
                {
                    // Cancels any pending delay and lifts an overcurrent that is already in
                    // effect, with no delay in this direction.
                    case OvercurrentState.Inactive:
                        _delayTimer.Stop();
                        _overCurrentPending = false;
                        _overCurrent = false;
                        ev = EvaluateInterruption();
                        break;
                    case OvercurrentState.Active:
                        _overCurrentPending = true;
                        // A repeated Active while the delay runs does not restart it, so the delay
                        // counts from the first Active warning. The early return also skips
                        // evaluation.
                        if (_delayTimer.Enabled)
                        {
                            return;
                        }
                        _delayTimer.Start();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(overcurrentState), overcurrentState, null);
                }
            }

            ev?.Invoke();
        }

        public event EventHandler<ChargingInterruptionStateEventArgs> InterruptionStateChanged;

        protected virtual void OnInterruptionStateChanged(ChargingInterruptionStateEventArgs chargingInterruptionStateEventArgs)
        {
            InterruptionStateChanged?.Invoke(this, chargingInterruptionStateEventArgs);
        }

        private static string Bool2Interrupted(bool interrupted)
        {
            return ((!interrupted) ? "Not-" : "") + "Interrupted";
        }

        private Action EvaluateInterruption()
        {
            lock (_accessLock)
            {
                var interrupted = _knxInterruption || _overCurrent;

                if (_lastInterruptionState != null && _lastInterruptionState == interrupted)
                {
                    return null;
                }

                _logger.Debug("Interruption state changed. KNX:" + Bool2Interrupted(_knxInterruption) + " OR OverCurrent:"+Bool2Interrupted(_overCurrent) + " => " +Bool2Interrupted(interrupted));

                _lastInterruptionState = interrupted;

                var args = new ChargingInterruptionStateEventArgs(interrupted ? InterruptionState.Interrupted : InterruptionState.Continued);

                return () => OnInterruptionStateChanged(args);
            }
        }

        /// <summary>
        /// Runs on the timer's thread. If the timer fires just as Inactive arrives and Inactive
        /// takes the lock first, the pending overcurrent is already cleared and nothing is flagged.
        /// </summary>
        private void DelayExpired(object unused, ElapsedEventArgs args)
        {
            Action ev = null;
            lock (_accessLock)
            {
                if (!_overCurrentPending)
                    return;
                // Reached only if no Inactive arrived between the Active that started the timer
                // and the timer's expiry.
                _overCurrent = true;
                ev = EvaluateInterruption();
            }

            ev?.Invoke();
        }
    }
}

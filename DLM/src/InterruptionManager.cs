/*
 * Combines a KNX interruption flag and a delayed overcurrent flag into one interrupted state for a
 * slot, and raises an event when that state changes. An Active overcurrent report only arms a
 * one-shot timer. Overcurrent counts only if the timer expires while the report is still pending.
 * An Inactive report stops the timer and clears the overcurrent flag at once. All flags are
 * guarded by one lock. EvaluateInterruption returns the event as an action, which callers run
 * after leaving the lock.
 */
using System;
using DLM.Events;
using DLM.Interfaces;
using HardwareComponents.ChargePoints;
using log4net;
using Timers;

namespace DLM
{
    public class InterruptionManager : IInterruptionManager, IDisposable
    {
        private readonly ILog _logger;
        private readonly object _accessLock = new object();
        private bool _knxInterruption = false;
        private bool _overCurrent = false;
        private bool _overCurrentPending = false;
        private bool? _lastInterruptionState = null;
        private ITimer _delayTimer;

        public InterruptionManager(uint slot, ITimer delayTimer, double timeScalingRatio)
        {
            _logger = LogManager.GetLogger($"{GetType().FullName}[{slot}]: ");
            _delayTimer = delayTimer;
            // The 10 second delay is divided by the ratio; for example, a ratio of 2 gives 5000
            // ms.
            delayTimer.Interval = TimeSpan.FromSeconds(10 / timeScalingRatio).TotalMilliseconds;
            delayTimer.AutoReset = false;
            delayTimer.Elapsed += DelayExpired;
        }

        public void Dispose()
        {
            // The timer is stopped and the handler detached, so no further expiry reaches this
            // instance.
            _delayTimer.Stop();
            _delayTimer.Elapsed -= DelayExpired;
        }

        public event EventHandler<ChargingInterruptionStateEventArgs> InterruptionStateChanged;

        public void KnxInterrupt(InterruptionState interruption)
        {
            Action postLockAction = null;
            lock (_accessLock)
            {
                // Any value other than Occurred clears the KNX interruption.
                _knxInterruption = interruption == InterruptionState.Occurred;
                postLockAction = EvaluateInterruption();
            }
            postLockAction?.Invoke();
        }

        public void OvercurrentWarning(OvercurrentState overcurrentState)
        {
            Action postLockAction = null;
            lock (_accessLock)
            {
                switch (overcurrentState)
                {
                    case OvercurrentState.Inactive:
                        _delayTimer.Stop();
                        // Clearing the pending flag covers an expiry that is already running and
                        // waiting for the lock.
                        _overCurrentPending = false;
                        _overCurrent = false;
                        postLockAction = EvaluateInterruption();
                        break;

                    case OvercurrentState.Active:
                        _overCurrentPending = true;
                        // A repeated Active report does not restart the delay, so the delay counts
                        // from the first report.
                        if (!_delayTimer.Enabled)
                        {
                            _delayTimer.Start();
                        }
                        // No evaluation happens here; the state changes only when DelayExpired
                        // runs.
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(overcurrentState), overcurrentState, null);
                }
            }
            postLockAction?.Invoke();
        }

        protected virtual void OnInterruptionStateChanged(ChargingInterruptionStateEventArgs chargingInterruptionStateEventArgs)
        {
            InterruptionStateChanged?.Invoke(this, chargingInterruptionStateEventArgs);
        }

        static string Bool2Interrupted(bool interrupted)
        {
            return (!interrupted ? "Not-" : "") + "Interrupted";
        }

        private Action EvaluateInterruption()
        {
            lock (_accessLock)
            {
                var newInterruptionState = _knxInterruption || _overCurrent;
                // Because the last state starts as null, the first evaluation always raises an
                // event, even when the result is Resolved.
                if (_lastInterruptionState != null && newInterruptionState == _lastInterruptionState)
                    return null;

                _logger.Debug("Interruption state changed. KNX:" + Bool2Interrupted(_knxInterruption) +
                              " OR OverCurrent:" + Bool2Interrupted(_overCurrent) +
                              " => " + Bool2Interrupted(newInterruptionState));


                _lastInterruptionState = newInterruptionState;
                var chargingInterruptionStateEventArgs = new ChargingInterruptionStateEventArgs(
                    newInterruptionState ? InterruptionState.Occurred : InterruptionState.Resolved
                    );

                return () => OnInterruptionStateChanged(chargingInterruptionStateEventArgs);
            }
        }

        /// <summary>
        /// Runs on the timer's thread; if Inactive wins the race for the lock, the pending
        /// overcurrent is already cleared and nothing is flagged.
        /// </summary>
        private void DelayExpired(object unused, System.Timers.ElapsedEventArgs args)
        {
            Action postLockAction = null;
            lock (_accessLock)
            {
                if (!_overCurrentPending)
                    return;
                _overCurrent = true;
                postLockAction = EvaluateInterruption();
            }
            postLockAction?.Invoke();
        }
    }
}

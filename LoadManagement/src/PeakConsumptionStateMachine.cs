/*
 * Decides whether peak consumption is active from two flags: whether the lock is on, and whether a
 * smart meter reading has arrived since the lock last turned on. Active starts with the lock and
 * lasts past its end until the next reading. Each public call re-evaluates under _accessLock. It
 * then raises the event outside that lock, even when the state did not change.
 */
using System;
using LoadManagement.Events;
using LoadManagement.Interfaces;
using log4net;

namespace LoadManagement
{
    public class PeakConsumptionStateMachine : IPeakConsumptionStateMachine
    {
        private bool _isChargingCurrentReceived;
        private bool _isLockActive;
        private bool _currentState;
        private readonly object _accessLock = new object();
        private static readonly ILog Logger = LogManager.GetLogger(typeof(PeakConsumptionStateMachine).FullName);

        public PeakConsumptionStateMachine(bool initialCurrentState = false, bool initialLockState = false,
            bool initialCurrentReceivedState = false)
        {
            _isChargingCurrentReceived = initialCurrentReceivedState;
            _isLockActive = initialLockState;
            _currentState = initialCurrentState;

            // Rejects starting states that Evaluate could never produce: off with the lock on, or
            // on with the lock off after a reading.
            if (!_currentState && _isLockActive)
            {
                throw new InvalidOperationException("Current state cannot be off if lock is on");
            }

            if (!_isLockActive && _isChargingCurrentReceived && _currentState)
            {
                throw new InvalidOperationException("Current state cannot be on if lock is off and value has been received");
            }
        }

        public void SignalSmartMeterReading()
        {
            bool operatingState;

            lock (_accessLock)
            {
                // Readings that arrive while the lock is on are ignored, so only a reading after
                // the lock ends can end the active state.
                if (!_isLockActive)
                {
                    _isChargingCurrentReceived = true;
                }

                operatingState = Evaluate();
            }

            OnPeakConsumerActivityChanged(new PeakConsumerActivityEventArgs(
                operatingState ? PeakConsumerActivity.Active : PeakConsumerActivity.Inactive));
        }

        public void PeakConsumerLockChanged(bool isLockActive)
        {
            bool operatingState;

            lock (_accessLock)
            {
                _isLockActive = isLockActive;

                if (_isLockActive)
                {
                    Logger.Debug("Lock active received. Reset charging current received flag");
                    // Clearing the flag keeps the active state past the lock until a fresh reading
                    // arrives.
                    _isChargingCurrentReceived = false;
                }
                else
                {
                    Logger.Debug("Lock inactive received");
                }

                operatingState = Evaluate();
            }

            OnPeakConsumerActivityChanged(new PeakConsumerActivityEventArgs(
                operatingState ? PeakConsumerActivity.Active : PeakConsumerActivity.Inactive));
        }

        public event EventHandler<PeakConsumerActivityEventArgs> PeakConsumerActivityChanged;

        protected virtual void OnPeakConsumerActivityChanged(PeakConsumerActivityEventArgs args)
        {
            PeakConsumerActivityChanged?.Invoke(this, args);
        }

        private bool Evaluate()
        {
            // Monitor locks are reentrant, so taking _accessLock again inside a caller's lock does
            // not block.
            lock (_accessLock)
            {
                // && binds tighter than ||. If the lock is on, the result is true. If the lock is
                // off and no reading has arrived, the previous state is kept. If the lock is off
                // and a reading has arrived, the result is false.
                _currentState = _isLockActive || !_isChargingCurrentReceived && _currentState;
                return _currentState;
            }
        }
    }
}

/*
 * Keeps the latest current reading, reading validity and charging-completed state for each slot,
 * and turns them into a current sum and a set of actively charging slots. Each input method
 * updates its dictionary under a lock and asks EvaluateCurrentSum for a pending notification. The
 * notification is invoked only after the lock is released, so handlers run outside it. A
 * notification is produced only when the sum or the active set differs from the last one reported.
 * Invalid readings count as zero, and a change of validity is signalled separately through
 * InvalidCurrentChanged.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using HardwareComponents.ChargePoints;
using HardwareComponentsShared.Events;
using log4net;
using UnitValues;
using LoadManagement.Enums;
using LoadManagement.Events;
using LoadManagement.Interfaces;

namespace LoadManagement
{
    public class CurrentSumCalculator : ICurrentSumCalculator
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(CurrentSumCalculator).FullName);

        private readonly object _accessLock = new object();

        private readonly Dictionary<uint, CurrentValue> _currentValues = new Dictionary<uint, CurrentValue>();
        private readonly Dictionary<uint, CurrentReadingState> _currentReadingStates = new Dictionary<uint, CurrentReadingState>();
        private readonly Dictionary<uint, ChargingCompletedState> _chargingCompletedStates = new Dictionary<uint, ChargingCompletedState>();
        /// <summary>
        /// The last sum starts at zero and the last contributors start as an empty set. An
        /// evaluation with a zero sum and no active slots therefore raises no event.
        /// </summary>
        private CurrentValue _lastSum = CurrentValue.CurrentZero;

        private ActiveChargePoints _lastContributors;

        public void ChargingCurrentChanged(uint slot, CurrentValue chargePointReading)
        {
            CurrentReadingState currentReadingState;
            bool invalidCurrentChanged = false;
            Action ev;
            lock (_accessLock)
            {
                Logger.Debug($"Received {chargePointReading} on slot {slot}");

                if (slot == 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(slot), slot, "Invalid slot");
                }

                currentReadingState = (chargePointReading.IsNaN == false) ? CurrentReadingState.Valid : CurrentReadingState.Invalid;
                // A slot seen for the first time counts as previously Valid. Its first reading
                // raises InvalidCurrentChanged only if that reading is NaN.
                var previousReadingState = CurrentReadingState.Valid;
                if (_currentReadingStates.ContainsKey(slot))
                {
                    previousReadingState = _currentReadingStates[slot];
                    _currentReadingStates[slot] = currentReadingState;
                }
                else
                {
                    _currentReadingStates.Add(slot, currentReadingState);
                }

                if (false == currentReadingState.Equals(previousReadingState))
                {
                    invalidCurrentChanged = true;
                }

                // A NaN reading is stored as zero, so the sum stays a number.
                if (currentReadingState == CurrentReadingState.Invalid)
                {
                    chargePointReading = CurrentValue.CurrentZero;
                }

                if (_currentValues.ContainsKey(slot))
                {
                    _currentValues[slot] = chargePointReading;
                }
                else
                {
                    _currentValues.Add(slot, chargePointReading);
                }

                ev = EvaluateCurrentSum();
            }

            // Raised after the lock is released, with the slot as sender. The sum notification
            // follows it.
            if (invalidCurrentChanged)
            {
                // Signal possibly invalid current and trigger immediate re-evaluation.
                OnInvalidCurrentChanged(slot, new InvalidCurrentEventArgs(currentReadingState));
            }

            // Call event handler here as we might have been triggered from within OnInvalidCurrentChanged
            ev?.Invoke();
        }

        public void ChargePointErrorStateChanged(uint slot, ComponentSpecificErrorState errorState)
        {
            Action ev;
            lock (_accessLock)
            {
                Logger.Debug($"Received new error state with value <{errorState:G}> on slot {slot}");

                if(slot == 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(slot), slot, "Invalid slot");
                }

                // Error state changed handled by charging current changed
                if (errorState == ComponentSpecificErrorState.Inactive)
                {
                    return;
                }

                if (_currentValues.ContainsKey(slot))
                {
                    _currentValues[slot] = CurrentValue.CurrentZero;
                }
                else
                {
                    _currentValues.Add(slot, CurrentValue.CurrentZero);
                }

                ev = EvaluateCurrentSum();
            }

            ev?.Invoke();
        }

        public void ChargingCompletedChanged(uint slot, ChargingCompletedState chargingCompletedState)
        {
            Action ev;
            lock (_accessLock)
            {
                Logger.Debug($"Received new charging completed state with value <{chargingCompletedState:G}> on slot {slot}");

                if(slot == 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(slot), slot, "Invalid slot");
                }

                // The stored state only decides whether the slot is summed and flagged; the slot's
                // reading is kept either way.
                if (_chargingCompletedStates.ContainsKey(slot))
                {
                    _chargingCompletedStates[slot] = chargingCompletedState;
                }
                else
                {
                    _chargingCompletedStates.Add(slot, chargingCompletedState);
                }

                ev = EvaluateCurrentSum();
            }

            ev?.Invoke();
        }

        public event EventHandler<ChargingCurrentSumEventArgs> ChargingCurrentSumChanged;
        public event EventHandler<InvalidCurrentEventArgs> InvalidCurrentChanged;

        protected virtual void OnChargingCurrentSumChanged(ChargingCurrentSumEventArgs args)
        {
            ChargingCurrentSumChanged?.Invoke(this, args);
        }

        protected virtual void OnInvalidCurrentChanged(uint slot, InvalidCurrentEventArgs args)
        {
            InvalidCurrentChanged?.Invoke(slot, args);
        }

        /// <summary>
        /// Every caller already holds _accessLock. Monitor locks are reentrant, so taking it again
        /// here does not block.
        /// </summary>
        private Action EvaluateCurrentSum()
        {
            lock (_accessLock)
            {
                ActiveChargePoints contributingChargePoints = default(ActiveChargePoints);

                // A charging point is ignored if, and only if, charging is completed (e.g. car is full) but it has not been unplugged yet.
                // This allows the min current to remain available for other charging points.
                var newSum = _currentValues.Where<KeyValuePair<uint, CurrentValue>>(value => (false == _chargingCompletedStates.ContainsKey(value.Key)) || (ChargingCompletedState.ChargingCompleted != _chargingCompletedStates[value.Key]))
                                           .Aggregate<KeyValuePair<uint, CurrentValue>, CurrentValue>(CurrentValue.CurrentZero, (current, value) => current + value.Value);

                // E.g. slot 1 at 10 A with no completion state and slot 2 at 6 A marked
                // ChargingCompleted give a sum of 10 A and an empty contributor set.
                Logger.Debug($"New charge point current sum: {newSum}");
                
                // Contributors are only the slots explicitly reported ChargingActive. A slot that
                // has a reading but no completion state adds to the sum but is not flagged here.
                foreach (var keyValuePair in _chargingCompletedStates.Where(entry => entry.Value == ChargingCompletedState.ChargingActive))
                {
                    contributingChargePoints.SetSlotToActive(keyValuePair.Key);
                }

                Logger.Debug($"New contributing charge points: {contributingChargePoints}");

                // Both must match for the event to be suppressed. A slot that switches to
                // ChargingActive with no current change still causes a notification.
                if(newSum.Equals(_lastSum) && contributingChargePoints.IsEqual(_lastContributors))
                {
                    Logger.Debug("Sum and contributors unchanged");
                    return null;
                }

                _lastSum = newSum;
                _lastContributors = contributingChargePoints;

                Logger.Debug($"Event new charge point sum: {_lastSum} ({contributingChargePoints})");

                // The lambda captures newSum and the struct copy of the contributors. The event
                // therefore carries the values computed here, even if state changes before the
                // lambda is invoked.
                return () => OnChargingCurrentSumChanged(new ChargingCurrentSumEventArgs(newSum, contributingChargePoints));
            }
        }
    }
}

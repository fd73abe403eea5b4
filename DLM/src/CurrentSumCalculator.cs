/*
 * Sums the current readings of all slots, leaving out slots whose charging is reported Completed,
 * and raises a sum event only when the sum or the set of contributing slots has changed. The three
 * entry points update shared per-slot dictionaries under one lock and then call
 * EvaluateCurrentSum. That method returns an action that raises the event, or null when nothing
 * changed. Callers invoke the action after releasing the lock, so handlers run outside it. A NaN
 * reading counts as zero, and a switch between valid and NaN readings also raises the
 * invalid-current event for that slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DLM.Events;
using DLM.Interfaces;
using HardwareComponents.ChargePoints;
using log4net;
using UnitValues;

namespace DLM
{
    public class CurrentSumCalculator : ICurrentSumCalculator
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(CurrentSumCalculator).FullName);
        private readonly object _accessLock = new object();
        /// <summary>
        /// The default value has no bits set, so an evaluation with no NotCompleted slots matches
        /// it.
        /// </summary>
        private ActiveChargePoints _lastContributors;

        private readonly Dictionary<uint, CurrentValue> _currentValues = new Dictionary<uint, CurrentValue>();

        private readonly Dictionary<uint, CurrentReadingState> _currentReadingStates =
            new Dictionary<uint, CurrentReadingState>();

        private readonly Dictionary<uint, ChargingCompletedState> _chargingCompletedStates =
            new Dictionary<uint, ChargingCompletedState>();

        /// <summary>
        /// Starts at zero, so a first evaluation giving zero with no contributors raises no event.
        /// </summary>
        private CurrentValue _lastSum = CurrentValue.CurrentZero;

        public event EventHandler<ChargingCurrentSumEventArgs> ChargingCurrentSumChanged;
        public event EventHandler<InvalidCurrentEventArgs> InvalidCurrentChanged;


        public void ChargingCurrentChanged(uint slot, CurrentValue chargePointReading)
        {
            // These are declared outside the lock because the events are raised after it is
            // released.
            CurrentReadingState newCurrentReadingState;
            bool callInvalid = false;
            Action postLockAction = null;

            lock (_accessLock)
            {
                Logger.Debug($"Received {chargePointReading} on slot {slot}");

                if (slot == 0)
                {
                    throw new ArgumentOutOfRangeException("slot", slot, "Invalid slot");
                }

                newCurrentReadingState = chargePointReading.IsNaN ? CurrentReadingState.Error : CurrentReadingState.Valid;

                // A slot seen for the first time counts as previously Valid, so its first reading
                // raises the invalid event only if it is NaN.
                var lastState = CurrentReadingState.Valid;

                if (_currentReadingStates.ContainsKey(slot))
                {
                    lastState = _currentReadingStates[slot];
                    _currentReadingStates[slot] = newCurrentReadingState;
                }
                else
                {
                    _currentReadingStates.Add(slot, newCurrentReadingState);
                }

                if (!newCurrentReadingState.Equals(lastState)) callInvalid = true;

                if (newCurrentReadingState == CurrentReadingState.Error)
                {
                    // The Error state is kept in _currentReadingStates, while the stored reading
                    // counts as zero in the sum.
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

                // EvaluateCurrentSum takes the same lock again, which Monitor allows on the owning
                // thread.
                postLockAction = EvaluateCurrentSum();
            }

            if (callInvalid)
            {
                // The invalid-current event is raised before the sum event, with the slot number
                // as sender.
                OnInvalidCurrentChanged(slot, new InvalidCurrentEventArgs(newCurrentReadingState));
            }
            postLockAction?.Invoke();
        }

        public void ChargePointErrorStateChanged(uint slot, ComponentSpecificErrorState errorState)
        {
            Action postLockAction = null;

            lock (_accessLock)
            {
                Logger.Debug($"Received new error state with value <{errorState:G}> on slot {slot}");

                if (slot == 0)
                {
                    throw new ArgumentOutOfRangeException("slot", slot, "Invalid slot");
                }

                // NoError restores nothing; the slot stays at zero until ChargingCurrentChanged
                // delivers a new reading.
                if (errorState == ComponentSpecificErrorState.NoError)
                {
                    return;
                }

                // An error state zeroes the slot's contribution but leaves its reading state as it
                // was.
                if (_currentValues.ContainsKey(slot))
                {
                    _currentValues[slot] = CurrentValue.CurrentZero;
                }
                else
                {
                    _currentValues.Add(slot, CurrentValue.CurrentZero);
                }

                postLockAction = EvaluateCurrentSum();
            }
            postLockAction?.Invoke();
        }

        public void ChargingCompletedChanged(uint slot, ChargingCompletedState chargingCompletedState)
        {
            Action postLockAction = null;

            lock (_accessLock)
            {
                Logger.Debug($"Received new charging completed state with value <{chargingCompletedState:G}> on slot {slot}");

                if (slot == 0)
                {
                    throw new ArgumentOutOfRangeException("slot", slot, "Invalid slot");
                }

                // A Completed state removes the slot's reading from the sum; NotCompleted makes
                // the slot a contributor.
                if (_chargingCompletedStates.ContainsKey(slot))
                {
                    _chargingCompletedStates[slot] = chargingCompletedState;
                }
                else
                {
                    _chargingCompletedStates.Add(slot, chargingCompletedState);
                }

                postLockAction = EvaluateCurrentSum();
            }
            postLockAction?.Invoke();
        }

        protected virtual void OnChargingCurrentSumChanged(ChargingCurrentSumEventArgs args)
        {
            ChargingCurrentSumChanged?.Invoke(this, args);
        }

        protected virtual void OnInvalidCurrentChanged(uint slot, InvalidCurrentEventArgs args)
        {
            // Here the sender is the boxed slot number, whereas the sum event uses this instance.
            InvalidCurrentChanged?.Invoke(slot, args);
        }

        private Action EvaluateCurrentSum()
        {
            // Callers already hold this lock; re-entering it also keeps the method consistent if
            // it is called on its own.
            lock (_accessLock)
            {
                ActiveChargePoints contributingChargePoints;
                CurrentValue newSum = CurrentValue.CurrentZero;

                contributingChargePoints = new ActiveChargePoints();
                // Slots without any completion state are still summed. Example: slot 1 at 6 A
                // NotCompleted, slot 2 at 10 A Completed and slot 3 at 4 A with no state give 10
                // A.
                newSum = _currentValues.Where(value => (!_chargingCompletedStates.ContainsKey(value.Key)) ||
                                                       _chargingCompletedStates[value.Key] != ChargingCompletedState.Completed)
                                       .Aggregate(newSum,
                                                  (current, value) => current + value.Value);
                Logger.Debug($"New charge point current sum: {newSum}");

                // Only slots explicitly reported NotCompleted count as contributors, so in the
                // example above only slot 1 is set.
                foreach (var entry in _chargingCompletedStates.Where(entry => entry.Value == ChargingCompletedState.NotCompleted))
                {
                    contributingChargePoints.SetSlotToActive(entry.Key);
                }
                Logger.Debug($"New contributing charge points: {contributingChargePoints}");

                // The event fires only if the sum or the contributors differ from the last
                // reported values.
                if (newSum.Equals(_lastSum) && contributingChargePoints.IsEqual(_lastContributors))
                {
                    Logger.Debug($"Sum and contributors unchanged");
                    return null;
                }

                _lastSum = newSum;
                _lastContributors = contributingChargePoints;

                Logger.Debug($"Event new charge point sum: {_lastSum} ({contributingChargePoints})");
                // The lambda captures local copies, so the event carries this evaluation's values
                // even if state changes before it is invoked.
                return () => OnChargingCurrentSumChanged(new ChargingCurrentSumEventArgs(newSum, contributingChargePoints));
            }
        }
    }
}

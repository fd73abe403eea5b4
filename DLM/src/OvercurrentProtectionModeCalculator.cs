/*
 * Chooses the 1 A overcurrent threshold when every configured slot is idle or not allowed, and 10
 * A otherwise, and raises an event when that choice changes. The set of slots is fixed at
 * construction from the minimum-current dictionary, and other slots throw. Each setpoint or
 * allowance update is cached, the evaluator is re-run for that slot with the cached other value,
 * and the result is aggregated over all slots. The event is raised after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DLM.Events;
using DLM.Interfaces;
using log4net;
using UnitValues;

namespace DLM
{
    public class OvercurrentProtectionModeCalculator : IOvercurrentProtectionModeCalculator
    {
        public class ConditionEvaluator : IOvercurrentProtectionModeConditionEvaluator
        {
            public bool Evaluate(CurrentValue minCurrentValue, CurrentValue chargingCurrentSetpoint, Allowance chargepointAllowance)
            {
                // For example, with a minimum of 6 A, a setpoint of 6 A counts as idle; so does
                // any setpoint when charging is not allowed.
                return chargingCurrentSetpoint <= minCurrentValue || chargepointAllowance == Allowance.NotAllowed;
            }
        }

        private readonly Dictionary<uint, CurrentValue> _slotToMinValues;
        private readonly IOvercurrentProtectionModeConditionEvaluator _evaluator;

        private readonly Dictionary<uint, CurrentValue> _slotToCurrentSetpoints = new Dictionary<uint, CurrentValue>();
        private readonly Dictionary<uint, Allowance> _slotToAllowances = new Dictionary<uint, Allowance>();
        private readonly Dictionary<uint, bool> _slotToIdleOrNotAllowed = new Dictionary<uint, bool>();

        private OvercurrentProtectionMode? _currentMode = null;


        public event EventHandler<OvercurrentProtectionModeEventArgs> OvercurrentProtectionModeChanged;
        private readonly object _accessLock = new object();
        private static readonly ILog Logger = LogManager.GetLogger(typeof(OvercurrentProtectionModeCalculator).FullName);

        public OvercurrentProtectionModeCalculator(IOvercurrentProtectionModeConditionEvaluator evaluator, Dictionary<uint, CurrentValue> slotToMinValues)
        {
            _evaluator = evaluator;
            // The given dictionary is stored as the reference, and it defines which slots are
            // valid.
            _slotToMinValues = slotToMinValues;
            foreach (var entry in _slotToMinValues)
            {
                if (entry.Key == 0) throw new InvalidOperationException("Slot 0 not allowed");
                // Each slot starts with a zero setpoint and NotAllowed, until the first updates
                // arrive.
                _slotToCurrentSetpoints.Add(entry.Key, CurrentValue.CurrentZero);
                _slotToAllowances.Add(entry.Key, Allowance.NotAllowed);
                _slotToIdleOrNotAllowed.Add(entry.Key, _evaluator.Evaluate(entry.Value, CurrentValue.CurrentZero, Allowance.NotAllowed));
            }
        }

        public void ChargingCurrentSetpointChanged(uint slot, CurrentValue currentSetpoint)
        {
            Action postLockedAction = null;

            lock (_accessLock)
            {
                SlotCheck(slot);
                Logger.Debug($"Slot {slot}: {currentSetpoint}");
                _slotToCurrentSetpoints[slot] = currentSetpoint;

                _slotToIdleOrNotAllowed[slot] = _evaluator.Evaluate(_slotToMinValues[slot], currentSetpoint, _slotToAllowances[slot]);
                postLockedAction = Evaluate();
            }
            postLockedAction?.Invoke();
        }

        public void ChargePointAllowanceChanged(uint slot, Allowance allowance)
        {
            Action postLockedAction = null;

            lock (_accessLock)
            {
                SlotCheck(slot);
                Logger.Debug($"Slot {slot}: {allowance:G}");
                _slotToAllowances[slot] = allowance;
                _slotToIdleOrNotAllowed[slot] = _evaluator.Evaluate(_slotToMinValues[slot], _slotToCurrentSetpoints[slot], allowance);
                postLockedAction = Evaluate();
            }
            postLockedAction?.Invoke();
        }

        private void SlotCheck(uint slot)
        {
            if (!_slotToMinValues.ContainsKey(slot))
            {
                throw new ArgumentOutOfRangeException("slot", slot, "Invalid slot");
            }
        }

        private Action Evaluate()
        {
            OvercurrentProtectionMode eventMode;
            lock (_accessLock)
            {
                // The aggregate starts at true and stays true only if every slot is flagged, so a
                // single active slot selects 10 A.
                eventMode = _slotToIdleOrNotAllowed.Aggregate(true, (current, pair) => current && pair.Value)
                    ? OvercurrentProtectionMode.Threshold1A
                    : OvercurrentProtectionMode.Threshold10A;

                // _currentMode starts as null, so the first evaluation always raises an event.
                if (eventMode.Equals(_currentMode))
                {
                    Logger.Debug($"Mode unchanged: {eventMode}");
                    return null;
                }

                _currentMode = eventMode;
                Logger.Info($"Overcurrent protection threshold changed: {_currentMode}");
                // eventMode is captured as a local, so the event carries the mode chosen under the
                // lock.
                return () => OnOvercurrentProtectionModeChanged(new OvercurrentProtectionModeEventArgs(eventMode));
            }

        }

        protected virtual void OnOvercurrentProtectionModeChanged(OvercurrentProtectionModeEventArgs e)
        {
            OvercurrentProtectionModeChanged?.Invoke(this, e);
        }
    }
}

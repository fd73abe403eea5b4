/*
 * Chooses the overcurrent protection threshold from the state of all configured slots: 1 A when
 * every slot is idle or not allowed, otherwise 10 A. Each slot's setpoint and allowance are
 * stored. On each change, the slot's idle flag is recomputed through the injected condition
 * evaluator, and then the overall mode is evaluated. The mode event is raised outside the lock,
 * and only when the mode differs from the last one raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LoadManagement.Enums;
using LoadManagement.Events;
using log4net;
using UnitValues;
using ILog = log4net.ILog;
using LoadManagement.Interfaces;

namespace LoadManagement
{
    public class OvercurrentProtectionModeCalculator : IOvercurrentProtectionModeCalculator
    {
        public class ConditionEvaluator : IOvercurrentProtectionModeConditionEvaluator
        {
            /// <summary>Evaluates if operating mode switches to idle / no power needed by this charge point (or if it is not allowed to offer some power)</summary>
            public bool Evaluate(CurrentValue minCurrentValue, CurrentValue chargingCurrentSetpoint, Allowance chargepointAllowance)
            {
                // E.g. with a 6 A minimum, a 6 A setpoint counts as idle and a 7 A setpoint does
                // not. NotAllowed makes the slot idle whatever its setpoint.
                return chargingCurrentSetpoint <= minCurrentValue || chargepointAllowance == Allowance.NotAllowed;
            }
        }

        private static readonly ILog Logger = LogManager.GetLogger(typeof(OvercurrentProtectionModeCalculator).FullName);

        /// <summary>
        /// Its keys define the valid slots. The constructor stores the caller's dictionary as
        /// given.
        /// </summary>
        private readonly Dictionary<uint, CurrentValue> _slotToMinValues;
        private readonly IOvercurrentProtectionModeConditionEvaluator _evaluator;
        private readonly object _accessLock = new object();

        private readonly Dictionary<uint, CurrentValue> _slotToCurrentSetpoints = new Dictionary<uint, CurrentValue>();
        private readonly Dictionary<uint, Allowance> _slotToAllowances = new Dictionary<uint, Allowance>();
        private readonly Dictionary<uint, bool> _slotToIdleOrNotAllowed = new Dictionary<uint, bool>();
        private OvercurrentProtectionMode? _currentMode;

        public OvercurrentProtectionModeCalculator(IOvercurrentProtectionModeConditionEvaluator evaluator, Dictionary<uint, CurrentValue> slotToMinValues)
        {
            _evaluator = evaluator;
            _slotToMinValues = slotToMinValues;

            // Every slot starts at a zero setpoint and NotAllowed, so under ConditionEvaluator all
            // slots count as idle before any update. Slot 0 throws partway through the loop.
            foreach (var pair in _slotToMinValues)
            {
                if (pair.Key == 0) throw new InvalidOperationException("Slot 0 not allowed");

                _slotToCurrentSetpoints.Add(pair.Key, CurrentValue.CurrentZero);
                _slotToAllowances.Add(pair.Key, Allowance.NotAllowed);
                _slotToIdleOrNotAllowed.Add(pair.Key, _evaluator.Evaluate(pair.Value, CurrentValue.CurrentZero, Allowance.NotAllowed));
            }
        }

        /// <summary>Trigger reevaluation of overcurrent protection mode.</summary>
        /// <param name="slot">Charge point whose current setpoint has changed.</param>
        /// <param name="currentSetpoint">New current setpoint for charge point.</param>
        public void ChargingCurrentSetpointChanged(uint slot, CurrentValue currentSetpoint)
        {
            Action ev;
            lock (_accessLock)
            {
                SlotCheck(slot);

                Logger.Debug($"Slot {slot}: {currentSetpoint}");
                _slotToCurrentSetpoints[slot] = currentSetpoint;
                // Recomputed with the stored allowance, so a setpoint change leaves a NotAllowed
                // slot idle.
                _slotToIdleOrNotAllowed[slot] = _evaluator.Evaluate(_slotToMinValues[slot], currentSetpoint, _slotToAllowances[slot]);
                ev = Evaluate();
            }

            ev?.Invoke();
        }

        /// <summary>Trigger reevaluation of overcurrent protection mode.</summary>
        /// <param name="slot">Charge point whose allowance has changed.</param>
        /// <param name="allowance">New allowance for that charge point.</param>
        /// <exception cref="ArgumentException">On unknown slot</exception>
        public void ChargePointAllowanceChanged(uint slot, Allowance allowance)
        {
            Action ev;
            lock (_accessLock)
            {
                // SlotCheck throws ArgumentOutOfRangeException, a subclass of ArgumentException,
                // before anything is stored.
                SlotCheck(slot);

                Logger.Debug($"Slot {slot}: {allowance:G}");
                _slotToAllowances[slot] = allowance;
                _slotToIdleOrNotAllowed[slot] = _evaluator.Evaluate(_slotToMinValues[slot], _slotToCurrentSetpoints[slot], allowance);
                ev = Evaluate();
            }

            ev?.Invoke();
        }

        public event EventHandler<OvercurrentProtectionModeEventArgs> OvercurrentProtectionModeChanged;

        private void SlotCheck(uint slot)
        {
            if (!_slotToMinValues.ContainsKey(slot))
            {
                throw new ArgumentOutOfRangeException(nameof(slot), slot, "Invalid slot");
            }
        }

        /// <summary>
        /// With no slots configured, the aggregate over the empty dictionary stays true and the
        /// mode is Threshold1A.
        /// </summary>
        private Action Evaluate()
        {
            lock (_accessLock)
            {
                // Charging is only considered "Idle" if ALL chargepoints are idle.
                var eventMode = _slotToIdleOrNotAllowed.Aggregate(true, (current, pair) => current && pair.Value) ? OvercurrentProtectionMode.Threshold1A : OvercurrentProtectionMode.Threshold10A;

                // Comparing with _currentMode gives false while it is null, so the first
                // evaluation always produces an event.
                if (eventMode.Equals(_currentMode))
                {
                    Logger.Debug($"Mode unchanged: {eventMode}");
                    return null;
                }

                _currentMode = eventMode;
                Logger.Info($"Overcurrent protection threshold changed: {_currentMode}");

                return () => OnOvercurrentProtectionModeChanged(new OvercurrentProtectionModeEventArgs(eventMode));
            }
        }

        protected virtual void OnOvercurrentProtectionModeChanged(OvercurrentProtectionModeEventArgs e)
        {
            OvercurrentProtectionModeChanged?.Invoke(this, e);
        }
    }
}

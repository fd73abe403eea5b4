/*
 * Tracks the inputs needed to detect overcurrent and raises OvercurrentChanged only when the
 * determined state changes. Per-slot setpoint and allowance updates go to a mode calculator, whose
 * mode events are cached here. Base current and current sum are cached under the same lock.
 * Evaluation runs only from AvailableBaseCurrentChanged and yields nothing until mode, base
 * current and sum are all known. A Configure overload must be called before any input; the
 * dictionary overload builds the default calculator and determinator from each slot's minimum
 * limit.
 */
using System;
using System.Collections.Generic;
using DLM.Events;
using DLM.Interfaces;
using log4net;
using UnitValues;

namespace DLM
{
    public class OvercurrentProtectionManager : IOvercurrentProtectionManager, IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(OvercurrentProtectionManager).FullName);

        /// <summary>
        /// Shared by the input methods and the mode event handler, which all read or write the
        /// cached mode, base current, sum and last state.
        /// </summary>
        private readonly object _accessLock = new object();

        private IOvercurrentProtectionModeCalculator _modeCalculator;
        private IOvercurrentDeterminator _overcurrentDeterminator;

        private OvercurrentProtectionMode? _protectionMode;
        private CurrentValue _baseCurrent;
        private CurrentValue _currentSum;

        /// <summary>
        /// Last reported state. It is null until the first complete evaluation, so that evaluation
        /// always raises the event.
        /// </summary>
        private OvercurrentState? _actualState;

        /// <summary>
        /// Only detaches the mode handler; the calculator and determinator are not disposed.
        /// </summary>
        public void Dispose()
        {
            lock (_accessLock)
            {
                if (_modeCalculator != null)
                {
                    _modeCalculator.OvercurrentProtectionModeChanged -= HandleProtectionModeChange;
                }
            }
        }

        /// <summary>
        /// Every check throws before any field is assigned, so a rejected map leaves an earlier
        /// configuration in place. Slot numbers must start at 1.
        /// </summary>
        public void Configure(Dictionary<uint, HardwareComponents.CurrentLimits> currentLimits)
        {
            if (currentLimits == null)
            {
                throw new InvalidOperationException("Current limit mapping is null");
            }

            if (currentLimits.Count == 0)
            {
                throw new InvalidOperationException("At least one slot is required");
            }

            var minLimits = new Dictionary<uint, CurrentValue>();

            foreach (var kvp in currentLimits)
            {
                if (kvp.Key == 0)
                {
                    throw new InvalidOperationException("1-based slot number required");
                }

                if (kvp.Value.Min == null)
                {
                    throw new ArgumentNullException($"Slot {kvp.Key}: Min is null");
                }

                // Only each slot's minimum reaches the mode calculator; Max is not used here.
                minLimits.Add(kvp.Key, kvp.Value.Min);
            }

            _modeCalculator = new OvercurrentProtectionModeCalculator
                (new OvercurrentProtectionModeCalculator.ConditionEvaluator(), minLimits);

            _overcurrentDeterminator = new OvercurrentDeterminator();

            SetupEventing();
        }

        public void Configure(IOvercurrentProtectionModeCalculator calculator,
            IOvercurrentDeterminator determinator)
        {
            _modeCalculator = calculator;
            _overcurrentDeterminator = determinator;

            SetupEventing();
        }

        public void ChargingCurrentSetpointReadingChanged(uint slot, CurrentValue value)
        {
            Logger.Debug($"Slot {slot}: Current reading changed to {value}");

            // Unlike the charge-point control loop, an input before Configure throws here instead
            // of being logged and ignored.
            if (_modeCalculator == null)
            {
                throw new InvalidOperationException("Configure not called yet.");
            }

            _modeCalculator.ChargingCurrentSetpointChanged(slot, value);
        }

        public void ChargePointAllowanceChanged(uint slot, Allowance allowance)
        {
            Logger.Debug($"Slot {slot}: Allowance changed to {allowance:G}");

            if (_modeCalculator == null)
            {
                throw new InvalidOperationException("Configure not called yet.");
            }

            _modeCalculator.ChargePointAllowanceChanged(slot, allowance);
        }

        public void AvailableBaseCurrentChanged(CurrentValue baseCurrent)
        {
            // The state is computed inside the lock and the event is raised after it is released,
            // so subscribers run without holding it.
            OvercurrentState? newState;

            lock (_accessLock)
            {
                Logger.Debug($"Available base current changed to {baseCurrent}");

                if (_overcurrentDeterminator == null)
                {
                    throw new InvalidOperationException("Configure not called yet.");
                }

                _baseCurrent = baseCurrent;
                newState = Evaluate();
            }

            if (newState != null)
            {
                OnOvercurrentChanged(new OvercurrentEventArgs(newState.Value));
            }
        }

        /// <summary>
        /// Only stores the sum. A new sum has no effect until the next base current change triggers
        /// evaluation.
        /// </summary>
        public void UpdateChargePointsCurrentSum(CurrentValue currentSum)
        {
            lock (_accessLock)
            {
                Logger.Debug($"Charging current sum changed to {currentSum}");

                if (_overcurrentDeterminator == null)
                {
                    throw new InvalidOperationException("Configure not called yet.");
                }

                _currentSum = currentSum;
            }
        }

        public event EventHandler<OvercurrentEventArgs> OvercurrentChanged;

        protected virtual void OnOvercurrentChanged(OvercurrentEventArgs overcurrentEventArgs)
        {
            Logger.Info($"Overcurrent state changed to {overcurrentEventArgs.Value:G}");
            OvercurrentChanged?.Invoke(this, overcurrentEventArgs);
        }

        private void SetupEventing()
        {
            _modeCalculator.OvercurrentProtectionModeChanged
                += HandleProtectionModeChange;
        }

        /// <summary>
        /// The mode is cached without re-evaluating; it is used at the next base current change.
        /// </summary>
        private void HandleProtectionModeChange(object sender,
            OvercurrentProtectionModeEventArgs args)
        {
            lock (_accessLock)
            {
                Logger.Debug($"Overcurrent protection mode changed to {args.Value:G}");
                _protectionMode = args.Value;
            }
        }

        private OvercurrentState? Evaluate()
        {
            if (!_protectionMode.HasValue || _baseCurrent == null || _currentSum == null)
            {
                Logger.Debug("Not all required states available yet");
                return null;
            }

            var newState = _overcurrentDeterminator.Evaluate
                (_protectionMode.Value, _baseCurrent, _currentSum);

            // Equal states return null so no event is raised. For example, two base current
            // changes that both give the same state produce only one event.
            if (_actualState == newState)
            {
                Logger.Debug($"State unchanged {_actualState}");
                return null;
            }

            _actualState = newState;

            return _actualState;
        }
    }
}

/*
 * Passes the charge point's requested current through a setpoint selector and a ramping regulator,
 * and republishes the regulator's output as ChargingCurrentChanged with this manager as sender.
 * Each input method updates one piece of state under a lock and asks the selector for a target,
 * using the stored setpoint and all four flags. It then passes that target to the regulator within
 * the same lock. The error state bypasses the selector and goes straight to the regulator.
 */
using HardwareComponents.ChargePoints;
using HardwareComponentsShared.Events;
using LoadManagement.Enums;
using LoadManagement.Events;
using LoadManagement.Interfaces;
using System;
using UnitValues;

namespace LoadManagement
{
    public class ChargingCurrentManager : IChargingCurrentManager, IDisposable
    {
        private readonly ICurrentSetpointSelector _currentSetpointSelector;
        private readonly IChargingCurrentRegulator _currentRegulator;
        private readonly object _accessLock = new object();
        private CurrentValue _currentSetpoint;
        private bool _isPeakConsumerActive;
        private bool _hasSmartMeterError;
        /// <summary>
        /// All flags start false. In particular, the charge point counts as not allowed until
        /// ChargePointAllowanceChanged reports Allowed.
        /// </summary>
        private bool _isChargePointAllowed;
        private bool _isOvercurrentWarningActive;


        /// <summary>
        /// Builds the default selector and regulator for one slot; the regulator starts at the
        /// minimum current.
        /// </summary>
        public ChargingCurrentManager(uint slot, CurrentValue minChargingCurrent, CurrentValue maxChargingCurrent, TimeSpan regulationTimeSpan)
            : this(minChargingCurrent, new CurrentSetpointSelector(minChargingCurrent, slot), new ChargingCurrentRegulator(slot, minChargingCurrent, maxChargingCurrent, regulationTimeSpan))
        {
        }

        public ChargingCurrentManager(CurrentValue minChargingCurrent, ICurrentSetpointSelector currentSetpointSelector, IChargingCurrentRegulator chargingCurrentRegulator)
        {
            // The minimum serves as the setpoint until the first
            // ChargePointChargingCurrentChanged, and the other input methods select from it before
            // then.
            _currentSetpoint = minChargingCurrent;
            _currentSetpointSelector = currentSetpointSelector;
            _currentRegulator = chargingCurrentRegulator;
            // This subscription is removed in Dispose. ForwardChargingCurrent only swaps the
            // sender.
            _currentRegulator.ChargingCurrentChanged += ForwardChargingCurrent;
        }

        public void ChargePointChargingCurrentChanged(CurrentValue currentValue)
        {
            CurrentValue targetCurrentSetpoint;
            lock (_accessLock)
            {
                // The raw requested current is stored; the selector decides, given the flags, how
                // much of it the regulator receives.
                _currentSetpoint = currentValue;
                targetCurrentSetpoint = _currentSetpointSelector.Select(_currentSetpoint, _isPeakConsumerActive, _hasSmartMeterError, _isChargePointAllowed, _isOvercurrentWarningActive);

                // Regulate is called inside this lock, so targets reach the regulator in the order
                // they were selected. The regulator takes its own lock and may raise events
                // synchronously.
                _currentRegulator.Regulate(targetCurrentSetpoint);
            }
        }

        public void PeakConsumerActiveChanged(bool isConsumerActive)
        {
            CurrentValue targetCurrentSetpoint;
            lock (_accessLock)
            {
                // Every input method runs a full selection and a Regulate call, even when its
                // value is unchanged.
                _isPeakConsumerActive = isConsumerActive;
                targetCurrentSetpoint = _currentSetpointSelector.Select(_currentSetpoint, _isPeakConsumerActive, _hasSmartMeterError, _isChargePointAllowed, _isOvercurrentWarningActive);
                _currentRegulator.Regulate(targetCurrentSetpoint);
            }
        }

        public void SmartMeterErrorStateChanged(bool hasError)
        {
            CurrentValue targetCurrentSetpoint;
            lock (_accessLock)
            {
                _hasSmartMeterError = hasError;
                targetCurrentSetpoint = _currentSetpointSelector.Select(_currentSetpoint, _isPeakConsumerActive, _hasSmartMeterError, _isChargePointAllowed, _isOvercurrentWarningActive);
                _currentRegulator.Regulate(targetCurrentSetpoint);
            }
        }

        public void ChargePointAllowanceChanged(Allowance allowance)
        {
            CurrentValue targetCurrentSetpoint;
            lock (_accessLock)
            {
                // Any allowance other than Allowed counts as not allowed.
                _isChargePointAllowed = allowance == Allowance.Allowed;
                targetCurrentSetpoint = _currentSetpointSelector.Select(_currentSetpoint, _isPeakConsumerActive, _hasSmartMeterError, _isChargePointAllowed, _isOvercurrentWarningActive);
                _currentRegulator.Regulate(targetCurrentSetpoint);
            }
        }

        public void OvercurrentWarning(OvercurrentState overcurrentState)
        {
            CurrentValue targetCurrentSetpoint;
            lock (_accessLock)
            {
                _isOvercurrentWarningActive = overcurrentState == OvercurrentState.Active;
                targetCurrentSetpoint = _currentSetpointSelector.Select(_currentSetpoint, _isPeakConsumerActive, _hasSmartMeterError, _isChargePointAllowed, _isOvercurrentWarningActive);
                _currentRegulator.Regulate(targetCurrentSetpoint);
            }
        }

        public void ErrorStateChanged(ComponentSpecificErrorState value)
        {
            // This goes to the regulator without taking this lock; the regulator's own lock orders
            // it against Regulate.
            _currentRegulator.ErrorStateChanged(value);
        }

        public event EventHandler<CurrentEventArgs> ChargingCurrentChanged;
        protected virtual void OnChargingCurrentChanged(CurrentEventArgs args)
        {
            ChargingCurrentChanged?.Invoke(this, args);
        }

        private void ForwardChargingCurrent(object sender, CurrentEventArgs args)
        {
            // Calls from Regulate arrive synchronously while _accessLock is held, so
            // ChargingCurrentChanged handlers then run under the manager's lock. Ramp steps from
            // the regulator's timer arrive without it.
            OnChargingCurrentChanged(args);
        }

        public void Dispose()
        {
            // The selector is not disposed here.
            if (_currentRegulator != null)
            {
                _currentRegulator.ChargingCurrentChanged -= ForwardChargingCurrent;
                _currentRegulator.Dispose();
            }
        }
    }
}

/*
 * Declares a disposable component that takes per-slot current limits, setpoint readings and
 * allowances, plus the available base current and the charge point current sum, and raises
 * OvercurrentChanged to report overcurrent changes.
 */
using System;
using System.Collections.Generic;
using HardwareComponents;
using LoadManagement.Events;
using UnitValues;

namespace LoadManagement.Interfaces
{
    public interface IOvercurrentProtectionManager : IDisposable
    {
        void Configure(Dictionary<uint, CurrentLimits> currentLimits);
        void ChargingCurrentSetpointReadingChanged(uint slot, CurrentValue value);
        void ChargePointAllowanceChanged(uint slot, Allowance allowance);
        void AvailableBaseCurrentChanged(CurrentValue baseCurrent);
        void UpdateChargePointsCurrentSum(CurrentValue currentSum);
        event EventHandler<OvercurrentEventArgs> OvercurrentChanged;
    }
}

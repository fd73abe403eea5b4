/*
 * Contract for tracking overcurrent: configured with per-slot limits, it receives setpoint
 * readings, allowance, the available base current and the charge point current sum, and raises
 * OvercurrentChanged.
 */
using System;
using System.Collections.Generic;
using DLM.Events;
using HardwareComponents;
using UnitValues;

namespace DLM.Interfaces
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

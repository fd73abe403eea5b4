/*
 * Contract that derives the overcurrent protection mode from per-slot setpoints and allowance, and
 * raises a change event.
 */
using System;
using DLM.Events;
using UnitValues;

namespace DLM.Interfaces
{
    public interface IOvercurrentProtectionModeCalculator
    {
        void ChargingCurrentSetpointChanged(uint slot, CurrentValue currentSetpoint);
        void ChargePointAllowanceChanged(uint slot, Allowance allowance);

        event EventHandler<OvercurrentProtectionModeEventArgs> OvercurrentProtectionModeChanged;
    }
}

using System;
using LoadManagement.Events;
using UnitValues;

namespace LoadManagement.Interfaces
{
    /// <summary>
    /// Defines methods to get notified about all information required for
    /// calculation of overcurrent protection modes.
    /// Calculation is done by using the different evaluators.
    /// </summary>
    public interface IOvercurrentProtectionModeCalculator
    {
        void ChargingCurrentSetpointChanged(uint slot, CurrentValue currentSetpoint);
        void ChargePointAllowanceChanged(uint slot, Allowance allowance);

        /// <summary>
        /// Raised when the evaluators find the protection mode must change after a setpoint or
        /// allowance notification for a slot.
        /// </summary>
        event EventHandler<OvercurrentProtectionModeEventArgs>OvercurrentProtectionModeChanged;
    }
}

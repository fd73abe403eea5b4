/*
 * Manages the charging current setpoint together with an interruption state, using caller-supplied
 * read and write delegates rather than device access of its own. Setpoint changes are raised as
 * ChargingCurrentSetpointChanged, and the current interruption state is readable through
 * InterruptionState.
 */
using System;
using HardwareComponents.ChargePoints;
using HardwareComponentsShared.Events;

namespace HardwareComponents.Interfaces.ChargePoints
{
    public interface IChargingCurrentSetpointZeroCurrentManager
    {
        event EventHandler<CurrentEventArgs>
            ChargingCurrentSetpointChanged;
        void SetChargingCurrentSetpoint(UnitValues.CurrentValue setpoint,
            WriteChargingCurrent writeChargingCurrent);

        void ReadChargingCurrentSetpoint(ReadChargingCurrent readChargingCurrent,
            WriteChargingCurrent writeChargingCurrent);

        bool SwitchInterruptionState(InterruptionState state,
            ReadChargingCurrent initSetpoint,
            WriteChargingCurrent writeChargingCurrent);
        InterruptionState InterruptionState { get; }
    }
}

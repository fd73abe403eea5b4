/*
 * Takes charging state, setpoint and car connection updates and raises a highest-phase current
 * value in return. It also raises the same ChargingCompletedStateChanged event that
 * IChargingCompletedMonitoring offers.
 */
using System;
using HardwareComponents.ChargePoints;
using HardwareComponents.Events.ChargePoints;
using HardwareComponentsShared.Events;

namespace HardwareComponents.Interfaces.ChargePoints
{
    public interface IHighestPhaseEqualsSetpointSimulation
    {
        event EventHandler<ChargingCompletedStateEventArgs>
            ChargingCompletedStateChanged;
        event EventHandler<CurrentEventArgs> ChargingCurrentHighestPhaseValueChanged;
        void UpdateChargingState(OperatingState chargingState);
        void UpdateChargingCurrentSetpoint(UnitValues.CurrentValue chargingCurrentSetpoint);
        void UpdateCarConnection(CarConnection carConnection);

    }
}

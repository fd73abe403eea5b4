/*
 * Disposable contract that takes a target current setpoint through Regulate, reacts to error state
 * changes and announces a charging current through ChargingCurrentChanged.
 */
using System;
using LoadManagement.Events;
using HardwareComponents;
using HardwareComponents.ChargePoints;
using HardwareComponentsShared.Events;
using UnitValues;

namespace LoadManagement.Interfaces
{
    public interface IChargingCurrentRegulator : IDisposable
    {
        void Regulate(CurrentValue targetCurrentSetpoint);

        void ErrorStateChanged(ComponentSpecificErrorState value);

        event EventHandler<CurrentEventArgs> ChargingCurrentChanged;
    }
}

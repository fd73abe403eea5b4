/*
 * Contract that regulates toward a target current setpoint, also receives error state changes, and
 * raises ChargingCurrentChanged.
 */
using System;
using HardwareComponents.ChargePoints;
using HardwareComponents.Events;
using UnitValues;

namespace DLM.Interfaces
{
    public interface IChargingCurrentRegulator : IDisposable
    {
        void Regulate(CurrentValue targetCurrentSetpoint);
        void ErrorStateChanged(ComponentSpecificErrorState value);

        event EventHandler<ChargingCurrentEventArgs> ChargingCurrentChanged;
    }
}

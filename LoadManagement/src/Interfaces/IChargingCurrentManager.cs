/*
 * Per charge point contract that takes the measured charging current plus peak consumer, smart
 * meter error, allowance, overcurrent and error state inputs, and announces a charging current
 * through ChargingCurrentChanged. Its inputs are those of IChargePointControlLoop without
 * KnxInterrupt.
 */
using System;
using LoadManagement.Events;
using LoadManagement.Enums;
using HardwareComponents;
using HardwareComponents.ChargePoints;
using HardwareComponentsShared.Events;
using UnitValues;

namespace LoadManagement.Interfaces
{
    public interface IChargingCurrentManager : IDisposable
    {
        void ChargePointChargingCurrentChanged(CurrentValue currentValue);

        void PeakConsumerActiveChanged(bool isConsumerActive);

        void SmartMeterErrorStateChanged(bool hasError);

        void ChargePointAllowanceChanged(Allowance allowance);

        void OvercurrentWarning(OvercurrentState overcurrentState);

        void ErrorStateChanged(ComponentSpecificErrorState value);

        event EventHandler<CurrentEventArgs> ChargingCurrentChanged;
    }
}

/*
 * Contract that takes a charge point's charging current, peak consumer activity, smart meter
 * errors, allowance, overcurrent warnings and error states and raises ChargingCurrentChanged; it
 * matches the control loop's inputs except KnxInterrupt.
 */
using System;
using DLM.Events;
using HardwareComponents.ChargePoints;
using HardwareComponents.Events;
using UnitValues;

namespace DLM.Interfaces
{
    public interface IChargingCurrentManager : IDisposable
    {
        void ChargePointChargingCurrentChanged(CurrentValue currentValue);
        void PeakConsumerActiveChanged(bool isConsumerActive);
        void SmartMeterErrorStateChanged(bool hasError);
        void ChargePointAllowanceChanged(Allowance allowance);
        void OvercurrentWarning(OvercurrentState overcurrentState);
        void ErrorStateChanged(ComponentSpecificErrorState value);

        event EventHandler<ChargingCurrentEventArgs> ChargingCurrentChanged;
    }
}

/*
 * Contract for a per-slot, disposable control loop. Configure sets the slot, minimum and maximum
 * current limits and a time scaling ratio, and Start and Stop control the loop. It takes the
 * measured charging current and inputs for peak consumer activity, smart meter error, allowance,
 * overcurrent, Knx interruption and error state. It reports its results through
 * InterruptionStateChanged and ChargingCurrentChanged.
 */
using System;
using HardwareComponents;
using HardwareComponents.ChargePoints;
using HardwareComponentsShared.Events;
using LoadManagement.Events;
using LoadManagement.Enums;
using UnitValues;

namespace LoadManagement.Interfaces
{
    public interface IChargePointControlLoop : IDisposable
    {
        void Configure(uint slot, CurrentValue minLimit, CurrentValue maxLimit, double timeScalingRatio);

        void Start();

        void Stop();

        void ChargePointChargingCurrentChanged(CurrentValue currentValue);

        void PeakConsumerActiveChanged(bool isConsumerActive);

        void SmartMeterErrorStateChanged(bool hasError);

        void ChargePointAllowanceChanged(Allowance allowance);

        void OvercurrentWarning(OvercurrentState overcurrentState);

        void KnxInterrupt(InterruptionState interruption);

        void ErrorStateChanged(ComponentSpecificErrorState value);

        /// <inheritdoc cref="ChargePoint.InterruptionStateChanged"/>
        event EventHandler<ChargingInterruptionStateEventArgs> InterruptionStateChanged;

        event EventHandler<CurrentEventArgs> ChargingCurrentChanged;
    }
}

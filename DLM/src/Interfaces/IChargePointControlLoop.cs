/*
 * Contract for a per-slot control loop that takes charging current, peak consumer activity, smart
 * meter errors, allowance, overcurrent warnings, KNX interruptions and error states, and publishes
 * interruption state and charging current events.
 */
using System;
using DLM.Events;
using UnitValues;

namespace DLM.Interfaces
{
    public interface IChargePointControlLoop : IDisposable
    {
        /// <summary>
        /// Sets the slot, the minimum and maximum current bounds and a time scaling ratio; Start
        /// and Stop are separate calls after it.
        /// </summary>
        void Configure(uint slot, CurrentValue minLimit, CurrentValue maxLimit, double timeScalingRatio);

        void Start();
        void Stop();

        void ChargePointChargingCurrentChanged(CurrentValue currentValue);
        void PeakConsumerActiveChanged(bool isConsumerActive);
        void SmartMeterErrorStateChanged(bool hasError);
        void ChargePointAllowanceChanged(Allowance allowance);
        void OvercurrentWarning(OvercurrentState overcurrentState);
        void KnxInterrupt(HardwareComponents.ChargePoints.InterruptionState interruption);
        void ErrorStateChanged(HardwareComponents.ChargePoints.ComponentSpecificErrorState value);

        event EventHandler<ChargingInterruptionStateEventArgs> InterruptionStateChanged;
        event EventHandler<HardwareComponents.Events.ChargingCurrentEventArgs> ChargingCurrentChanged;
    }
}

/*
 * Top-level load management contract: after Start it takes smart meter readings, peak consumer
 * signals and grid interruption, plus per-slot setpoints, readings, errors, interruptions,
 * statuses and charging completion, and raises smart meter life state, reading validity, setpoint,
 * interruption and overcurrent events.
 */
using System;
using DLM.Events;
using HardwareComponents.Events;
using UnitValues;
using InterruptionState = HardwareComponents.ChargePoints.InterruptionState;

namespace DLM.Interfaces
{
    public interface IDynamicLoadManagement : IDisposable
    {
        void Start();

        void SmartMeterCurrentValueChanged(SmartMeterReading value);
        void SignalPeakConsumerActivity();
        void GridInterruptionChanged(InterruptionState state);

        /// <summary>
        /// The only per-slot input that returns a value; every other input method returns void.
        /// </summary>
        bool InterruptionChanged(uint slot, InterruptionState state);
        void ChargingCurrentSetpointReadingChanged(uint slot, CurrentValue value);
        void ChargingCurrentReadingChanged(uint slot, CurrentValue value);
        void ErrorStateChanged(uint slot, HardwareComponents.ChargePoints.ComponentSpecificErrorState value);
        void InterruptionReadingChanged(uint slot, InterruptionState state);
        void ChargePointStateReadingChanged(uint slot, HardwareComponents.ChargePoints.ChargePointStatus chargePointState);
        void ChargingCompletedStateChanged(uint slot, HardwareComponents.ChargePoints.ChargingCompletedState chargingCompletedState);

        event EventHandler<SmartMeterLifeStateEventArgs> SmartMeterLifeStateChanged;
        event EventHandler<InvalidCurrentEventArgs> InvalidCurrentChanged;
        event EventHandler<ChargingCurrentEventArgs> ChargingCurrentSetpointChanged;
        event EventHandler<ChargingInterruptionStateEventArgs> ChargingInterruptionStateChanged;
        event EventHandler<OvercurrentEventArgs> OvercurrentStateChanged;
    }
}

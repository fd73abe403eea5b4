/*
 * Top-level, disposable load management contract. Smart meter readings, peak consumer signals and
 * grid interruption arrive globally. Setpoint, current, error, interruption, charge point status
 * and charging completion readings arrive per slot. Results leave through five events: smart meter
 * life state, invalid current, charging current setpoint, interruption state and overcurrent
 * state. InterruptionChanged is the only input that returns a value, and Start begins processing.
 */
using System;
using LoadManagement.Events;
using HardwareComponents;
using HardwareComponents.ChargePoints;
using HardwareComponentsShared.Events;
using UnitValues;

namespace LoadManagement.Interfaces
{
    public interface ILoadManager : IDisposable
    {
        #region Events

        event EventHandler<SmartMeterLifeStateEventArgs> SmartMeterLifeStateChanged;

        event EventHandler<InvalidCurrentEventArgs> InvalidCurrentChanged;

        event EventHandler<CurrentEventArgs> ChargingCurrentSetpointChanged;

        event EventHandler<ChargingInterruptionStateEventArgs> ChargingInterruptionStateChanged;

        event EventHandler<OvercurrentEventArgs> OvercurrentStateChanged;

        #endregion Events


        void Start();

        void SmartMeterCurrentValueChanged(SmartMeterReading value);

        void SignalPeakConsumerActivity();

        void GridInterruptionChanged(InterruptionState state);

        bool InterruptionChanged(uint slot, InterruptionState state);

        void ChargingCurrentSetpointReadingChanged(uint slot, CurrentValue value);

        void ChargingCurrentReadingChanged(uint slot, CurrentValue value);

        void ErrorStateChanged(uint slot, ComponentSpecificErrorState value);

        void InterruptionReadingChanged(uint slot, InterruptionState state);

        void ChargePointStateReadingChanged(uint slot, ChargePointStatus chargePointState);

        void ChargingCompletedStateChanged(uint slot, ChargingCompletedState chargingCompletedState);
    }
}

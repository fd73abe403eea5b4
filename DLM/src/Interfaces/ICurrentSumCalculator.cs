/*
 * Contract for summing charge point currents: callers report each slot's reading, error state and
 * charging completion, and the implementation raises the new sum with its contributors and any
 * change in reading validity.
 */
using System;
using DLM.Events;
using HardwareComponents.ChargePoints;
using UnitValues;

namespace DLM.Interfaces
{
    public interface ICurrentSumCalculator
    {
        void ChargingCurrentChanged(uint slot, CurrentValue chargePointReading);
        void ChargePointErrorStateChanged(uint slot, ComponentSpecificErrorState errorState);
        void ChargingCompletedChanged(uint slot, ChargingCompletedState chargingCompletedState);

        event EventHandler<ChargingCurrentSumEventArgs> ChargingCurrentSumChanged;
        event EventHandler<InvalidCurrentEventArgs> InvalidCurrentChanged;
    }
}

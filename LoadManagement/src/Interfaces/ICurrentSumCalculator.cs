/*
 * Contract that collects per-slot charging current readings, error states and charging completion
 * states. It reports the summed current with its contributing charge points, and a valid or
 * invalid reading state, through two events.
 */
using System;

using LoadManagement.Events;
using HardwareComponents.ChargePoints;
using UnitValues;

namespace LoadManagement.Interfaces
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

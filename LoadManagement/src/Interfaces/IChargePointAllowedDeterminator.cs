/*
 * Contract for a per-slot component that Configure binds to one slot. It takes Evu interruption,
 * error, interruption, charge point status, current reading validity and charging completion
 * inputs, and reports the resulting Allowance through ChargePointAllowedStateChanged.
 */
using System;

using LoadManagement.Events;
using HardwareComponents.ChargePoints;

namespace LoadManagement.Interfaces
{
    public interface IChargePointAllowedDeterminator
    {
        void Configure(uint slot);

        void EvuInterruptionStateChanged(bool evuInterruptionState);

        void ChargePointErrorStateChanged(ComponentSpecificErrorState chargePointErrorState);

        void InterruptionStateChanged(InterruptionState state);

        void ChargePointStateChanged(ChargePointStatus chargePointStatus);

        void InvalidCurrentStateChanged(CurrentReadingState currentReadingState);

        void ChargingCompletedStateChanged(ChargingCompletedState chargingCompletedState);

        event EventHandler<ChargePointAllowedEventArgs> ChargePointAllowedStateChanged;
    }
}

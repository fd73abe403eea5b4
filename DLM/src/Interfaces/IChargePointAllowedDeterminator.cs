/*
 * Contract for deciding whether one slot may charge: after Configure selects the slot, callers
 * report changes in EVU interruption, error state, interruption, charge point status, reading
 * validity and charging completion, and the implementation raises ChargePointAllowedStateChanged
 * with Allowed or NotAllowed.
 */
using DLM.Events;
using HardwareComponents.ChargePoints;

namespace DLM.Interfaces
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

        event System.EventHandler<ChargePointAllowedEventArgs> ChargePointAllowedStateChanged;
    }
}

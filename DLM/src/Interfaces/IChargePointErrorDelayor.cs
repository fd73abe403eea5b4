/*
 * Contract for a per-slot component, configured with a slot and a time scaling ratio, that takes
 * error state changes and raises DelayedErrorStateChanged.
 */
using System;
using DLM.Events;
using HardwareComponents.ChargePoints;

namespace DLM.Interfaces
{
    public interface IChargePointErrorDelayor : IDisposable
    {
        void Configure(uint slot, double timeScalingRatio);
        void ChargePointErrorChanged(ComponentSpecificErrorState errorState);

        event EventHandler<DelayedErrorStateEventArgs> DelayedErrorStateChanged;
    }
}

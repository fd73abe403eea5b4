/*
 * Contract that takes charge point error states for one configured slot and re-raises them through
 * DelayedErrorStateChanged; Configure also sets a time scaling ratio.
 */
using System;
using LoadManagement.Events;
using HardwareComponents.ChargePoints;

namespace LoadManagement.Interfaces
{
    public interface IChargePointErrorDelayor : IDisposable
    {
        void Configure(uint slot, double timeScalingRatio);

        void ChargePointErrorChanged(ComponentSpecificErrorState errorState);

        event EventHandler<DelayedErrorStateEventArgs> DelayedErrorStateChanged;
    }
}

/*
 * Contract that takes KNX interruptions and overcurrent warnings and raises a single interruption
 * state event.
 */
using System;
using DLM.Events;
using HardwareComponents.ChargePoints;

namespace DLM.Interfaces
{
    public interface IInterruptionManager : IDisposable
    {
        void KnxInterrupt(InterruptionState interruption);
        void OvercurrentWarning(OvercurrentState overcurrentState);

        event EventHandler<ChargingInterruptionStateEventArgs> InterruptionStateChanged; 
    }
}

/*
 * Disposable contract that takes Knx interruption requests and overcurrent warnings and raises a
 * charging interruption state through InterruptionStateChanged.
 */
using System;

using LoadManagement.Events;
using HardwareComponents.ChargePoints;
using LoadManagement.Enums;

namespace LoadManagement.Interfaces
{
    public interface IInterruptionManager : IDisposable
    {
        void KnxInterrupt(InterruptionState interruption);

        void OvercurrentWarning(OvercurrentState overcurrentState);

        /// <inheritdoc cref="ChargePoint.InterruptionStateChanged"/>
        event EventHandler<ChargingInterruptionStateEventArgs> InterruptionStateChanged;
    }
}

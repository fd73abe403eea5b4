/*
 * Event payload wrapping one InterruptionState, exposed as a public field that the constructor
 * sets.
 */
using System;
using HardwareComponents.ChargePoints;

namespace LoadManagement.Events
{
    /// <inheritdoc />
    public class ChargingInterruptionStateEventArgs : EventArgs
    {
        public InterruptionState Value;

        public ChargingInterruptionStateEventArgs(InterruptionState value)
        {
            Value = value;
        }
    }
}

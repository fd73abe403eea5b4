/*
 * Event payload carrying an interruption state; Value is a public writable field, not a read-only
 * property.
 */
using System;
using HardwareComponents.ChargePoints;

namespace DLM.Events
{
    public class ChargingInterruptionStateEventArgs : EventArgs
    {
        public InterruptionState Value;
        public ChargingInterruptionStateEventArgs(InterruptionState value)
        {
            Value = value;
        }
    }
}

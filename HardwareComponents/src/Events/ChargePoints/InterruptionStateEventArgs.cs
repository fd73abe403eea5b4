/*
 * Wraps an InterruptionState in event arguments and sets it once at construction.
 */
namespace HardwareComponents.Events.ChargePoints
{
    using System;
    using HardwareComponents.ChargePoints;

    public class InterruptionStateEventArgs : EventArgs
    {
        public InterruptionStateEventArgs(InterruptionState value)
        {
            Value = value;
        }

        public InterruptionState Value { get; }

        /// <summary>
        /// True only for Interrupted; any other state reads as false.
        /// </summary>
        public bool IsInterrupted => Value == InterruptionState.Interrupted;
    }
}

/*
 * Carries an OperatingState as an event payload, set once in the constructor.
 */
namespace HardwareComponents.Events.ChargePoints
{
    using System;
    using HardwareComponents.ChargePoints;

    public class OperatingStateEventArgs : EventArgs
    {
        public OperatingStateEventArgs(OperatingState value)
        {
            Value = value;
        }

        public OperatingState Value { get; }
    }
}

/*
 * Carries a ChargePointStatus as an event payload, set once and read-only afterwards.
 */
namespace HardwareComponents.Events.ChargePoints
{
    using System;
    using HardwareComponents.ChargePoints;

    public class StatusEventArgs : EventArgs
    {
        public StatusEventArgs(ChargePointStatus value)
        {
            Value = value;
        }

        public ChargePointStatus Value { get; }
    }
}

/*
 * Carries a TimeSpan as an event payload, fixed at construction.
 */
namespace HardwareComponents.Events.ChargePoints
{
    using System;

    public class TimeSpanEventArgs : EventArgs
    {
        public TimeSpanEventArgs(TimeSpan value)
        {
            Value = value;
        }

        public TimeSpan Value { get; }
    }
}

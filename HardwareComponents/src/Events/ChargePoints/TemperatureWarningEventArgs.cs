/*
 * Carries a TemperatureWarning as an event payload, set in the constructor and read-only
 * afterwards.
 */
namespace HardwareComponents.Events.ChargePoints
{
    using System;
    using HardwareComponents.ChargePoints;

    public class TemperatureWarningEventArgs : EventArgs
    {
        public TemperatureWarningEventArgs(TemperatureWarning value)
        {
            Value = value;
        }

        public TemperatureWarning Value { get; }
    }
}

/*
 * Carries a TemperatureValue as an event payload, fixed when the arguments are created.
 */
namespace HardwareComponents.Events.ChargePoints
{
    using System;
    using UnitValues;

    public class TemperatureEventArgs : EventArgs
    {
        public TemperatureEventArgs(TemperatureValue value)
        {
            Value = value;
        }

        public TemperatureValue Value { get; }
    }
}

using System;
using UnitValues;

namespace HardwareComponents.Events
{
    /// <summary>
    /// Immutable event payload; Value is fixed at construction.
    /// </summary>
    public class ChargingPowerEventArgs : EventArgs
    {
        public ChargingPowerEventArgs(PowerValue value)
        {
            Value = value;
        }

        public PowerValue Value { get; }
    }
}

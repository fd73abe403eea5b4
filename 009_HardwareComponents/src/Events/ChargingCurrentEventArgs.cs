using System;
using UnitValues;

namespace HardwareComponents.Events
{
    /// <summary>
    /// Immutable event payload; Value is fixed at construction.
    /// </summary>
    public class ChargingCurrentEventArgs : EventArgs
    {
        public ChargingCurrentEventArgs(CurrentValue value)
        {
            Value = value;
        }

        public CurrentValue Value { get; }
    }
}

using System;
using UnitValues;

namespace HardwareComponents.Events
{
    /// <summary>
    /// Immutable event payload; Value is fixed at construction.
    /// </summary>
    public class ChargingEnergyEventArgs : EventArgs
    {
        public ChargingEnergyEventArgs(EnergyValue value)
        {
            Value = value;
        }

        public EnergyValue Value { get; }
    }
}

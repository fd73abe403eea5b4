/*
 * Event data wrapping a single EnergyValue that is set once at construction.
 */
using System;
using UnitValues;

namespace HardwareComponentsShared.Events
{
    public class EnergyEventArgs : EventArgs
    {
        public EnergyEventArgs(EnergyValue value)
        {
            Value = value;
        }

        public EnergyValue Value { get; }
    }
}

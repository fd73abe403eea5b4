/*
 * Event data wrapping a single PowerValue that cannot change after construction.
 */
using System;
using UnitValues;

namespace HardwareComponentsShared.Events
{
    public class PowerEventArgs : EventArgs
    {
        public PowerEventArgs(PowerValue value)
        {
            Value = value;
        }

        public PowerValue Value { get; }
    }
}

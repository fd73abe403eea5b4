/*
 * Event data that carries one CurrentValue, set once in the constructor and read-only afterwards.
 */
using System;
using UnitValues;

namespace HardwareComponentsShared.Events
{
    public class CurrentEventArgs : EventArgs
    {
        public CurrentEventArgs(CurrentValue value)
        {
            Value = value;
        }

        public CurrentValue Value { get; }
    }
}

/*
 * Immutable event payload carrying one available base current value, set once in the constructor.
 */
using System;
using UnitValues;

namespace DLM.Events
{
    public class AvailableBaseCurrentEventArgs : EventArgs
    {
        public AvailableBaseCurrentEventArgs(CurrentValue value)
        {
            Value = value;
        }

        public CurrentValue Value { get; }
    }
}

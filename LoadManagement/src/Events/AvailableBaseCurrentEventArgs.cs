/*
 * Carries an available base current raised through AvailableBaseCurrentChanged; the value is fixed
 * at construction.
 */
using System;
using UnitValues;

namespace LoadManagement.Events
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

/*
 * Carries a SelectablePhasesState as an event payload, fixed at construction and read-only
 * afterwards.
 */
namespace HardwareComponents.Events.ChargePoints
{
    using System;

    public class NumberOfSelectablePhasesEventArgs : EventArgs
    {
        public NumberOfSelectablePhasesEventArgs(SelectablePhasesState value)
        {
            Value = value;
        }

        public SelectablePhasesState Value { get; }
    }
}

/*
 * Event payload for DelayedErrorStateChanged, holding one ComponentSpecificErrorState in a public
 * field the constructor sets.
 */
using System;
using HardwareComponents.ChargePoints;

namespace LoadManagement.Events
{
    public class DelayedErrorStateEventArgs : EventArgs
    {
        public ComponentSpecificErrorState Value;
        public DelayedErrorStateEventArgs(ComponentSpecificErrorState value)
        {
            Value = value;
        }
    }
}

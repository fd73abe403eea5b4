/*
 * Event payload wrapping a component-specific error state in a public, writable field set by the
 * constructor.
 */
using System;
using HardwareComponents.ChargePoints;

namespace DLM.Events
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

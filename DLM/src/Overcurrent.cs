/*
 * Declares the overcurrent on/off state and, in the events namespace, a payload carrying it as a
 * public field.
 */
using System;

namespace DLM
{
    public enum OvercurrentState
    {
        Inactive,
        Active
    }
}

namespace DLM.Events
{
    public class OvercurrentEventArgs : EventArgs
    {
        public OvercurrentState Value;
        public OvercurrentEventArgs(OvercurrentState value)
        {
            Value = value;
        }
    }
}

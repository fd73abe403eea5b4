/*
 * Declares the two overcurrent protection modes and, in the events namespace, a payload carrying
 * one as a public field.
 */
using System;

namespace DLM
{
    public enum OvercurrentProtectionMode
    {
        Threshold1A,
        Threshold10A
    }
}

namespace DLM.Events
{
    public class OvercurrentProtectionModeEventArgs : EventArgs
    {
        public OvercurrentProtectionMode Value;

        public OvercurrentProtectionModeEventArgs(OvercurrentProtectionMode value)
        {
            Value = value;
        }
    }
}

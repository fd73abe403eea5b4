/*
 * Defines inactive and active peak consumer states and a payload carrying one; IsActive lets
 * handlers test the state without comparing enum values.
 */
using System;

namespace DLM.Events
{
    public enum PeakConsumerActivity
    {
        Inactive,
        Active
    }

    public class PeakConsumerActivityEventArgs : EventArgs
    {
        public PeakConsumerActivity Value;
        public PeakConsumerActivityEventArgs(PeakConsumerActivity value)
        {
            Value = value;
        }

        public bool IsActive()
        {
            return Value == PeakConsumerActivity.Active;
        }
    }
}

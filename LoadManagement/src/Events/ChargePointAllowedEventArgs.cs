/*
 * Event payload holding one Allowance, set once by the constructor and read-only.
 */
using System;

namespace LoadManagement.Events
{
    public class ChargePointAllowedEventArgs : EventArgs
    {
        public ChargePointAllowedEventArgs(Allowance value)
        {
            Value = value;
        }

        public Allowance Value { get; }
    }
}

/*
 * Defines a two-state charge point allowance and an event payload carrying one, set once in the
 * constructor and read-only afterwards.
 */
using System;

namespace DLM.Events
{
    public enum Allowance
    {
        Allowed,
        NotAllowed
    }

    public class ChargePointAllowedEventArgs : EventArgs
    {
        public ChargePointAllowedEventArgs(Allowance value)
        {
            Value = value;
        }

        public Allowance Value { get; }
    }
}

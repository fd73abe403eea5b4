/*
 * Event payload for OvercurrentStateChanged, holding an OvercurrentState in a public field the
 * constructor assigns.
 */
using System;
using LoadManagement.Enums;

namespace LoadManagement.Events
{
    /// <inheritdoc />
    public class OvercurrentEventArgs : EventArgs
    {
        public OvercurrentState Value;

        public OvercurrentEventArgs(OvercurrentState value)
        {
            Value = value;
        }
    }
}

/*
 * Event payload holding one OvercurrentProtectionMode, the selected current threshold, in a public
 * field the constructor sets.
 */
using System;
using LoadManagement.Enums;

namespace LoadManagement.Events
{
    /// <inheritdoc />
    public class OvercurrentProtectionModeEventArgs : EventArgs
    {
        public OvercurrentProtectionMode Value;

        public OvercurrentProtectionModeEventArgs(OvercurrentProtectionMode value)
        {
            Value = value;
        }
    }
}

/*
 * Event data that pairs an unsigned slot number with a flag for whether its invalid-current error
 * is active, both fixed at construction.
 */
using System;

namespace ErrorHandler.Events
{
    public class DlmInvalidCurrentEventArgs : EventArgs
    {
        public DlmInvalidCurrentEventArgs(uint slot, bool isInvalidCurrentErrorActive)
        {
            Slot = slot;
            IsInvalidCurrentErrorActive = isInvalidCurrentErrorActive;
        }

        public uint Slot { get; }

        public bool IsInvalidCurrentErrorActive { get; }
    }
}

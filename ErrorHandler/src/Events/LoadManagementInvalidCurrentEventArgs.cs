/*
 * Event data naming a load management slot and whether its invalid current error is set;
 * SetLoadManagementInvalidCurrent and its unset counterpart take the same slot.
 */
using System;

namespace ErrorHandler.Events
{
    public class LoadManagementInvalidCurrentEventArgs : EventArgs
    {
        public LoadManagementInvalidCurrentEventArgs(UInt32 slot, Boolean isInvalidCurrentErrorActive)
        {
            Slot = slot;
            IsInvalidCurrentErrorActive = isInvalidCurrentErrorActive;
        }

        public UInt32 Slot { get; }

        public Boolean IsInvalidCurrentErrorActive { get; }
    }
}

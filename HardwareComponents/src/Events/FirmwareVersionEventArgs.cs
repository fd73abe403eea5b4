/*
 * Event data wrapping a FirmwareVersion, set in the constructor and exposed through a read-only
 * property.
 */
using System;
using HardwareComponentsShared.DataTypes;

namespace HardwareComponentsShared.Events
{
    public class FirmwareVersionEventArgs : EventArgs
    {
        public FirmwareVersionEventArgs(FirmwareVersion value)
        {
            Value = value;
        }

        public FirmwareVersion Value { get; }
    }
}

/*
 * Event data carrying a serial number string, stored exactly as given, null included.
 */
using System;

namespace HardwareComponentsShared.Events
{
    public class SerialNumberEventArgs : EventArgs
    {
        public SerialNumberEventArgs(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }
}

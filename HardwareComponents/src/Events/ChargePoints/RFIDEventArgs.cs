/*
 * Carries an RFID value as a string, whether given as text or a number.
 */
namespace HardwareComponents.Events.ChargePoints
{
    using System;

    public class RFIDEventArgs : EventArgs
    {
        public RFIDEventArgs(string value)
        {
            Value = value;
        }

        public RFIDEventArgs(uint value)
        {
            // Eight uppercase, zero-padded hex digits; for example, 255 becomes 000000FF.
            Value = $"{value:X8}";
        }

        public string Value { get; }
    }
}

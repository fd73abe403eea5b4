/*
 * Serial line settings for a Modbus serial master: baud rate, parity, data bits, stop bits, and
 * whether slave busy replies use the retry count. Shorter constructors leave parity at Even, data
 * bits at 8 and stop bits at One. The manager compares these values to decide whether a request
 * may share the existing serial master, and ToString prints them in compact line notation.
 */
using System;
using System.IO.Ports;

namespace ModbusCommunicationManager.Settings
{
    public class ModbusSerialSettings
    {
        public ModbusSerialSettings(bool slaveBusyRetryCount, SupportedBaudrates baud)
        {
            SlaveBusyRetryCount = slaveBusyRetryCount;
            Baudrate = baud;
        }

        public ModbusSerialSettings(bool slaveBusyRetryCount, SupportedBaudrates baud, Parity parity) :
            this(slaveBusyRetryCount, baud)
        {
            Parity = parity;
        }

        public ModbusSerialSettings(bool slaveBusyRetryCount, SupportedBaudrates baud, Parity parity, int dataBits,
            StopBits stopBits) : this(slaveBusyRetryCount, baud, parity)
        {
            DataBits = dataBits;
            StopBits = stopBits;
        }

        public bool SlaveBusyRetryCount { get; }
        public SupportedBaudrates Baudrate { get; }

        public Parity Parity { get; } = Parity.Even;
        /// <summary>
        /// Unlike baud rate and parity, these stay settable after construction; the manager reads
        /// them when a serial master is created or checked.
        /// </summary>
        public int DataBits { get; set; } = 8;
        public StopBits StopBits { get; set; } = StopBits.One;

        public override string ToString()
        {
            var parityString = "";
            switch (Parity)
            {
                case Parity.None:
                    parityString = "N";
                    break;
                case Parity.Odd:
                    parityString = "O";
                    break;
                case Parity.Even:
                    parityString = "E";
                    break;
                case Parity.Mark:
                    parityString = "M";
                    break;
                case Parity.Space:
                    parityString = "S";
                    break;
                default:
                    // Thrown for a parity value outside the five named members.
                    throw new ArgumentOutOfRangeException();
            }

            // Example: 9600 baud, 8 data bits, even parity and one stop bit give "9600 8E1"; the D
            // format prints each enum's numeric value.
            return $"{Baudrate:D} {DataBits}{parityString}{StopBits:D}";
        }
    }
}

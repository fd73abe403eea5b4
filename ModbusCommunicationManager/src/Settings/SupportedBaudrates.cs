/*
 * Baud rates a serial master may use; each member's numeric value is the rate itself, which
 * ModbusSerialSettings prints.
 */
namespace ModbusCommunicationManager.Settings
{
    public enum SupportedBaudrates
    {
        Baud_2400 = 2400,
        Baud_4800 = 4800,
        Baud_9600 = 9600,
        Baud_19200 = 19200,
        Baud_38400 = 38400,
        Baud_57600 = 57600,
        Baud_115200 = 115200
    }
}

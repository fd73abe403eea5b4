// Stand-in (Modbus replacement library): the exception thrown when a slave answers with a Modbus
// exception reply. ModbusCommunicationManager catches Modbus.SlaveException, the HardwareComponents drivers NModbus.SlaveException; the
// master throws Modbus.SlaveException, which derives from NModbus.SlaveException, so both catch it.
using System;

namespace NModbus
{
    public class SlaveException : Exception
    {
        public SlaveException(byte slaveAddress, byte functionCode, byte slaveExceptionCode)
            : base($"Slave {slaveAddress} answered function code {functionCode} with exception code {slaveExceptionCode}" +
                   $" ({Describe(slaveExceptionCode)}).")
        {
            SlaveAddress = slaveAddress;
            FunctionCode = functionCode;
            SlaveExceptionCode = slaveExceptionCode;
        }

        public byte SlaveAddress { get; }
        public byte FunctionCode { get; }
        public byte SlaveExceptionCode { get; }

        private static string Describe(byte code) => code switch
        {
            1 => "illegal function",
            2 => "illegal data address",
            3 => "illegal data value",
            4 => "slave device failure",
            5 => "acknowledge",
            6 => "slave device busy",
            _ => "unknown"
        };
    }
}

namespace NModbus.Extensions
{
    // Namespace imported (unused) by a HardwareComponents driver.
    internal static class NamespaceMarker
    {
    }
}

namespace Modbus
{
    public class SlaveException : NModbus.SlaveException
    {
        public SlaveException(byte slaveAddress, byte functionCode, byte slaveExceptionCode)
            : base(slaveAddress, functionCode, slaveExceptionCode)
        {
        }
    }
}

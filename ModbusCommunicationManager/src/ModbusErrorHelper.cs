/*
 * Maps an exception from a Modbus call to a ModbusError category: timeouts to Timeout, slave and
 * I/O errors to ModbusException, and anything else to null.
 */
using System;
using System.IO;
using Modbus;

namespace ModbusCommunicationManager
{
    public class ModbusErrorHelper
    {
        public static ModbusError? GetModbusErrorFromException(Exception ex)
        {
            if (ex is TimeoutException) return ModbusError.Timeout;
            if (ex is SlaveException || ex is IOException)
                //see https://github.com/NModbus4/NModbus4/issues/99
                return ModbusError.ModbusException;
            return null;
        }
    }
}

using System;
using log4net;
using Modbus.Device;

namespace ModbusCommunicationManager
{
    /// <summary>
    /// Categories a caller can map exceptions to; see ModbusErrorHelper for the mapping.
    /// </summary>
    public enum ModbusError
    {
        NoModbusAccess,
        Timeout,
        ModbusException,
        ValueOutOffRange
    }

    /// <summary>
    /// Modbus master wrapper whose every call is serialised on one lock and whose timeouts can
    /// trigger a reconnect.
    /// </summary>
    public interface ISecureModbusMaster : IDisposable
    {
        /// <summary>
        /// Sets the retries on the undelying modbus master to the spcified value and returns
        /// a disposable object, which when disposed will set the retries to their original value
        /// and also release the lock (so you can use "using" normally)
        /// </summary>
        IDisposable WithRetries(int retryCount);

        bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value);

        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);

        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);

        void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data);

        ushort[] ReadWriteMultipleRegisters(byte slaveAddress, ushort startReadAddress, ushort numberOfPointsToRead,
            ushort startWriteAddress, ushort[] writeData);
    }
}

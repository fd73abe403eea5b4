/*
 * Declares the factory contract for Modbus masters over TCP and serial lines, plus the delegates
 * through which the concrete manager obtains its transport adapters, so callers decide how
 * adapters are built.
 */
using System;
using Modbus.Device;
using ModbusCommunicationManager.Interfaces;
using ModbusCommunicationManager.Settings;

namespace ModbusCommunicationManager
{
    /// <summary>
    /// Serial framing recorded for the shared serial master and compared on later requests.
    /// </summary>
    public enum ModbusType
    {
        ASCII,
        RTU
    }

    /// <summary>
    /// Invoked with the serial settings each time a serial master is built or rebuilt.
    /// </summary>
    public delegate ISerialPortAdapter SerialPortCreator(ModbusSerialSettings serialSettings);

    /// <summary>
    /// Receives the endpoint's address family and the timeout the adapter applies to connecting and
    /// socket I/O.
    /// </summary>
    public delegate ITcpClientAdapter TcpClientCreator(System.Net.Sockets.AddressFamily ipAddressFamily,
        TimeSpan communicationTimeout);

    public interface IModbusCommunicationManager : IDisposable
    {
        ISecureModbusMaster CreateModbusIP(ModbusIpSettings modbusIpSettings);

        ISecureModbusMaster GetModbusRtu(ModbusSerialSettings serialSettings);

        ISecureModbusMaster GetModbusAscii(ModbusSerialSettings serialSettings);
    }
}

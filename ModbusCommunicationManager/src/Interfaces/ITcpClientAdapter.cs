/*
 * TCP transport contract: an NModbus stream resource with an explicit Connect step and the socket
 * options the manager sets after connecting.
 */
using System;
using Modbus.IO;
using ModbusCommunicationManager.Settings;

namespace ModbusCommunicationManager.Interfaces
{
    public interface ITcpClientAdapter : IStreamResource, IDisposable
    {
        void Connect(ModbusIpSettings modbusIpSettings);
        bool NoDelay { get; set; }
        int SendBufferSize { get; set; }
        int ReceiveBufferSize { get; set; }
    }
}

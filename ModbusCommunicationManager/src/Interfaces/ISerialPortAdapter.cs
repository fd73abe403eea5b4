/*
 * Serial transport contract: an NModbus stream resource that is opened explicitly and reports
 * whether it is open.
 */
using System;
using System.IO.Ports;
using Modbus.IO;

namespace ModbusCommunicationManager.Interfaces
{
    public interface ISerialPortAdapter : IStreamResource, IDisposable
    {
        void Open();
        bool IsOpen { get; }
    }
}

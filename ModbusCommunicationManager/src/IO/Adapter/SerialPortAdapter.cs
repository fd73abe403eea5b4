/*
 * Wraps a System.IO.Ports.SerialPort as the NModbus stream resource used by serial masters,
 * passing timeouts, reads, writes and buffer discards straight through to the port. The manager
 * opens it and checks IsOpen before handing it to ModbusSerialMaster, and disposing it closes and
 * disposes the port.
 */
using System;
using System.IO.Ports;
using log4net;
using ModbusCommunicationManager.Interfaces;
using ModbusCommunicationManager.Settings;
using Modbus.IO;

namespace ModbusCommunicationManager.IO.Adapter
{
    public class SerialPortAdapter : global::ModbusCommunicationManager.Interfaces.ISerialPortAdapter
    {
       
        private readonly SerialPort _serialPort;

        public SerialPortAdapter(SerialPort serialPort)
        {
            // The port is required because every member forwards to it without further null
            // checks.
            _serialPort = serialPort ?? throw new ArgumentNullException("serialPort", "serialPort must not be null.");
        }

        /// <summary>
        /// Reported to NModbus as the value meaning no timeout.
        /// </summary>
        public int InfiniteTimeout => System.Threading.Timeout.Infinite;

        public int ReadTimeout
        {
            get => _serialPort.ReadTimeout;
            set => _serialPort.ReadTimeout = value;
        }

        public int WriteTimeout
        {
            get => _serialPort.WriteTimeout;
            set => _serialPort.WriteTimeout = value;
        }

        public void DiscardInBuffer()
        {
            _serialPort.DiscardInBuffer();
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return _serialPort.Read(buffer, offset, count);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            _serialPort.Write(buffer, offset, count);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The port is a managed object, so it is closed and released only on the disposing path;
        /// the false branch does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing) return;
            _serialPort.Close();
            _serialPort.Dispose();
        }

        public void Open()
        {
            _serialPort.Open();
        }

        public bool IsOpen => _serialPort.IsOpen;
    }
}

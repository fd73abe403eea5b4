/*
 * Wraps a TcpClient as the NModbus stream resource for IP masters, applying one communication
 * timeout to the socket send and receive timeouts and to connecting. Connect must succeed before
 * the stream members are used, because each of them fetches the client's NetworkStream, which
 * requires a connected socket. Disposing the adapter closes the client.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using ModbusCommunicationManager.Interfaces;
using ModbusCommunicationManager.Settings;
using log4net;
using Modbus.IO;

namespace ModbusCommunicationManager.IO.Adapter
{
    public class TcpClientAdapter : global::ModbusCommunicationManager.Interfaces.ITcpClientAdapter
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(TcpClientAdapter).FullName);
        private readonly TimeSpan _communicationTimeout;

        private readonly TcpClient _tcpClient;

        public TcpClientAdapter(TcpClient tcpClient, TimeSpan communicationTimeout)
        {
            _tcpClient = tcpClient ?? throw new ArgumentNullException("tcpClient", "tcpClient must not be null");
            // Socket timeouts are whole milliseconds; a 1500 ms TimeSpan becomes 1500, and any
            // fraction is dropped by the cast.
            _tcpClient.SendTimeout = (int)communicationTimeout.TotalMilliseconds;
            _tcpClient.ReceiveTimeout = (int)communicationTimeout.TotalMilliseconds;
            // Kept for Connect, which bounds the asynchronous connect with this value rather than
            // a socket timeout.
            _communicationTimeout = communicationTimeout;
        }

        public int InfiniteTimeout => Timeout.Infinite;

        public int ReadTimeout
        {
            get => _tcpClient.GetStream().ReadTimeout;
            set => _tcpClient.GetStream().ReadTimeout = value;
        }

        public int WriteTimeout
        {
            get => _tcpClient.GetStream().WriteTimeout;
            set => _tcpClient.GetStream().WriteTimeout = value;
        }

        public void Write(byte[] buffer, int offset, int size)
        {
            _tcpClient.GetStream().Write(buffer, offset, size);
        }

        public int Read(byte[] buffer, int offset, int size)
        {
            return _tcpClient.GetStream().Read(buffer, offset, size);
        }

        public void DiscardInBuffer()
        {
            _tcpClient.GetStream().Flush();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                _tcpClient.Close();
        }

        /// <summary>
        /// Starts an asynchronous connect and blocks up to the stored timeout for it to complete,
        /// then checks Connected, so both a slow and a refused connection end in TimeoutException.
        /// </summary>
        public void Connect(ModbusIpSettings modbusIpSettings)
        {
            if (!_tcpClient.BeginConnect(modbusIpSettings.ModbusEndPoint.Address, modbusIpSettings.ModbusEndPoint.Port,
                    asyncResultParam =>
                    {
                        // EndConnect completes the asynchronous operation; a failure such as a
                        // refused connection is swallowed here and surfaces as Connected being
                        // false below.
                        try
                        {
                            ((TcpClient)asyncResultParam.AsyncState)?.EndConnect(asyncResultParam);
                        }
                        catch (Exception)
                        {
                        }
                    }, _tcpClient)
                .AsyncWaitHandle.WaitOne(_communicationTimeout, false))
            {
                // WaitOne returned false: the connect did not finish in time, for example within
                // 1500 ms for the manager's IP masters.
                Logger.Debug($"Timeout connecting to {modbusIpSettings.ModbusEndPoint.Address}.");
                throw new TimeoutException($"Can't connect to {modbusIpSettings.ModbusEndPoint.Address}.");
            }

            // The operation finished within the timeout; if it failed, the socket is not connected
            // and the same TimeoutException is thrown.
            if (_tcpClient.Connected) return;
            Logger.Debug($"Can't connect to {modbusIpSettings.ModbusEndPoint.Address}.");
            throw new TimeoutException($"Can't connect to {modbusIpSettings.ModbusEndPoint.Address}.");
        }

        public bool NoDelay
        {
            get => _tcpClient.NoDelay;
            set => _tcpClient.NoDelay = value;
        }

        public int SendBufferSize
        {
            get => _tcpClient.SendBufferSize;
            set => _tcpClient.SendBufferSize = value;
        }

        public int ReceiveBufferSize
        {
            get => _tcpClient.ReceiveBufferSize;
            set => _tcpClient.ReceiveBufferSize = value;
        }
    }
}

// Stand-in (Modbus replacement library): the byte stream a Modbus transport reads and writes;
// ModbusCommunicationManager's SerialPortAdapter and TcpClientAdapter implement it.
using System;

namespace Modbus.IO
{
    public interface IStreamResource : IDisposable
    {
        int InfiniteTimeout { get; }
        int ReadTimeout { get; set; }
        int WriteTimeout { get; set; }
        void DiscardInBuffer();
        int Read(byte[] buffer, int offset, int count);
        void Write(byte[] buffer, int offset, int count);
    }
}

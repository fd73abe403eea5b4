// Stand-in (Modbus replacement library): the transports. They frame a request PDU for TCP (MBAP
// header), RTU (CRC-16) or ASCII (':' hex LRC CR LF), send it, read the reply and retry on timeout,
// I/O or checksum errors.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Modbus.IO
{
    /// <summary>
    /// Execute frames the PDU with the subclass's BuildFrame, writes it, and returns the reply PDU
    /// from ReadReply with the slave address, header and checksum removed. An exception reply with
    /// code 6 waits and resends, and counts an attempt only when SlaveBusyUsesRetryCount is set;
    /// any other code throws SlaveException. Timeouts and IOExceptions, including failed
    /// byte-count, echo, checksum or address checks, discard buffered input and resend until
    /// Retries extra attempts are used. TCP numbers frames with a wrapping 16-bit transaction id,
    /// RTU puts the CRC low byte first and sizes the reply by function code, and ASCII reads up to
    /// CR LF.
    /// </summary>
    public abstract class ModbusTransport : IDisposable
    {
        private const byte SlaveBusy = 6;

        internal ModbusTransport(IStreamResource streamResource)
        {
            StreamResource = streamResource ?? throw new ArgumentNullException(nameof(streamResource));
        }

        internal IStreamResource StreamResource { get; }

        /// <summary>Attempts after the first on timeout, I/O or checksum errors.</summary>
        public int Retries { get; set; } = 3;

        /// <summary>TCP: a reply whose transaction id lags by less than this many is skipped and read again.</summary>
        public uint RetryOnOldResponseThreshold { get; set; }

        /// <summary>Whether a "slave busy" exception reply uses up an attempt; if not, it is retried until the slave answers.</summary>
        public bool SlaveBusyUsesRetryCount { get; set; }

        /// <summary>
        /// This stub uses a fixed 250 ms. NModbus exposes WaitToRetryMilliseconds as a settable
        /// transport property with the same default.
        /// </summary>
        private const int WaitToRetryMilliseconds = 250;

        public int ReadTimeout
        {
            get => StreamResource.ReadTimeout;
            set => StreamResource.ReadTimeout = value;
        }

        public int WriteTimeout
        {
            get => StreamResource.WriteTimeout;
            set => StreamResource.WriteTimeout = value;
        }

        /// <summary>Sends the request PDU and returns the reply PDU (function code first) that passed validate.</summary>
        internal byte[] Execute(byte slave, byte[] request, Action<byte[]> validate)
        {
            var attempt = 1;
            while (true)
            {
                try
                {
                    var frame = BuildFrame(slave, request);
                    Guard(() => StreamResource.Write(frame, 0, frame.Length));
                    var reply = ReadReply(slave);
                    if (reply.Length < 2) throw new IOException("Response too short.");
                    if (reply[0] == (request[0] | 0x80))
                    {
                        if (reply[1] != SlaveBusy || SlaveBusyUsesRetryCount && attempt++ > Retries)
                            throw new SlaveException(slave, request[0], reply[1]);
                        Thread.Sleep(WaitToRetryMilliseconds);
                        continue;
                    }

                    if (reply[0] != request[0])
                        throw new IOException(
                            $"Received response with unexpected Function Code. Expected {request[0]}, received {reply[0]}.");
                    validate(reply);
                    return reply;
                }
                catch (Exception e) when (e is TimeoutException || e is IOException)
                {
                    if (attempt++ > Retries) throw;
                    StreamResource.DiscardInBuffer();
                }
            }
        }

        internal abstract byte[] BuildFrame(byte slave, byte[] pdu);

        internal abstract byte[] ReadReply(byte slave);

        /// <summary>Reads exactly count bytes; a socket read timeout becomes a TimeoutException.</summary>
        protected byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            var got = 0;
            while (got < count)
            {
                var n = 0;
                Guard(() => n = StreamResource.Read(buffer, got, count - got));
                if (n == 0) throw new IOException("Read resulted in 0 bytes returned.");
                got += n;
            }

            return buffer;
        }

        private static void Guard(Action io)
        {
            try
            {
                io();
            }
            catch (IOException e) when (e.InnerException is SocketException { SocketErrorCode: SocketError.TimedOut })
            {
                throw new TimeoutException(e.Message, e);
            }
        }

        public void Dispose()
        {
            StreamResource.Dispose();
        }
    }

    internal class ModbusIpTransport : ModbusTransport
    {
        private ushort _transactionId;

        internal ModbusIpTransport(IStreamResource streamResource) : base(streamResource)
        {
        }

        internal override byte[] BuildFrame(byte slave, byte[] pdu)
        {
            _transactionId++;
            var length = pdu.Length + 1;
            return new byte[] { (byte)(_transactionId >> 8), (byte)_transactionId, 0, 0, (byte)(length >> 8), (byte)length, slave }
                .Concat(pdu).ToArray();
        }

        internal override byte[] ReadReply(byte slave)
        {
            while (true)
            {
                var header = ReadExactly(6);
                var transactionId = (ushort)(header[0] << 8 | header[1]);
                var length = header[4] << 8 | header[5];
                if (length < 2 || length > 254) throw new IOException($"Invalid MBAP length {length}.");
                var body = ReadExactly(length);
                var lag = (ushort)(_transactionId - transactionId);
                if (lag == 0) return body.Skip(1).ToArray();
                if (lag >= RetryOnOldResponseThreshold)
                    throw new IOException(
                        $"Response was not of expected transaction ID. Expected {_transactionId}, received {transactionId}.");
            }
        }
    }

    internal class ModbusRtuTransport : ModbusTransport
    {
        internal ModbusRtuTransport(IStreamResource streamResource) : base(streamResource)
        {
        }

        internal static ushort Crc16(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (var i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (var bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
            }

            return crc;
        }

        internal override byte[] BuildFrame(byte slave, byte[] pdu)
        {
            var frame = new byte[pdu.Length + 3];
            frame[0] = slave;
            pdu.CopyTo(frame, 1);
            var crc = Crc16(frame, pdu.Length + 1);
            frame[^2] = (byte)crc;
            frame[^1] = (byte)(crc >> 8);
            return frame;
        }

        internal override byte[] ReadReply(byte slave)
        {
            var head = ReadExactly(2);
            byte[] body;
            if ((head[1] & 0x80) != 0)
                body = ReadExactly(1);
            else
                switch (head[1])
                {
                    case 1: case 2: case 3: case 4: case 23:
                        var byteCount = ReadExactly(1);
                        body = byteCount.Concat(ReadExactly(byteCount[0])).ToArray();
                        break;
                    case 5: case 6: case 15: case 16:
                        body = ReadExactly(4);
                        break;
                    default:
                        throw new IOException($"Function code {head[1]} not supported.");
                }

            var frame = head.Concat(body).Concat(ReadExactly(2)).ToArray();
            var crc = Crc16(frame, frame.Length - 2);
            var received = (ushort)(frame[^2] | frame[^1] << 8);
            if (crc != received)
                throw new IOException($"Checksums failed to match. Calculated {crc:X4}, received {received:X4}.");
            if (frame[0] != slave)
                throw new IOException($"Response slave address does not match request. Expected {slave}, received {frame[0]}.");
            return frame.Skip(1).Take(frame.Length - 3).ToArray();
        }
    }

    internal class ModbusAsciiTransport : ModbusTransport
    {
        internal ModbusAsciiTransport(IStreamResource streamResource) : base(streamResource)
        {
        }

        private static byte Lrc(byte[] data) => (byte)-data.Aggregate(0, (sum, b) => sum + b);

        internal override byte[] BuildFrame(byte slave, byte[] pdu)
        {
            var data = new[] { slave }.Concat(pdu).ToArray();
            return Encoding.ASCII.GetBytes(":" + Convert.ToHexString(data) + Convert.ToHexString(new[] { Lrc(data) }) + "\r\n");
        }

        internal override byte[] ReadReply(byte slave)
        {
            var line = new StringBuilder();
            while (!line.ToString().EndsWith("\r\n"))
                line.Append((char)ReadExactly(1)[0]);
            var text = line.ToString().TrimEnd();
            byte[] frame;
            try
            {
                if (!text.StartsWith(":")) throw new FormatException();
                frame = Convert.FromHexString(text.Substring(1));
            }
            catch (FormatException)
            {
                throw new IOException($"Invalid ASCII frame \"{text}\".");
            }

            if (frame.Length < 3 || Lrc(frame.Take(frame.Length - 1).ToArray()) != frame[^1])
                throw new IOException("Checksums failed to match.");
            if (frame[0] != slave)
                throw new IOException($"Response slave address does not match request. Expected {slave}, received {frame[0]}.");
            return frame.Skip(1).Take(frame.Length - 2).ToArray();
        }
    }
}

/*
 * Tests the RTU and ASCII masters over an in-memory serial port. The manager's port factory
 * creates a new FakePort on each call, preloads it with the replies queued in _replies, and keeps
 * it in _ports. Tests can therefore count requests and ports and swap replies afterwards. Replies
 * must be queued before the master is requested, because the factory copies them when it creates
 * the port. Frames are written as spaced hex for RTU and as text starting with ':' for ASCII.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using ModbusCommunicationManager;
using ModbusCommunicationManager.Interfaces;
using ModbusCommunicationManager.Settings;
using Manager = ModbusCommunicationManager.ModbusCommunicationManager;

namespace ModbusCommunicationManagerTests
{
    /// <summary>GetModbusRtu/GetModbusAscii masters over an in-memory serial port.</summary>
    public class ModbusSerialTests
    {
        /// <summary>Answers the n-th request with the n-th reply (the last one repeats); no replies: read timeout.</summary>
        private class FakePort : ISerialPortAdapter
        {
            private readonly Queue<byte> _in = new();
            public readonly List<byte[]> Replies = new();
            public readonly List<byte[]> Requests = new();
            public bool Disposed;
            public int InfiniteTimeout => -1;
            public int ReadTimeout { get; set; }
            public int WriteTimeout { get; set; }
            public bool IsOpen { get; private set; }
            public void Open() => IsOpen = true;
            public void DiscardInBuffer() => _in.Clear();
            public void Dispose() => Disposed = true;

            /// <summary>
            /// Stores the request, then queues the reply matching the request count. Past the last
            /// reply, the last one repeats: with replies [bad, good], request 1 gets bad and
            /// requests 2 and on get good.
            /// </summary>
            public void Write(byte[] buffer, int offset, int count)
            {
                Requests.Add(buffer.Skip(offset).Take(count).ToArray());
                if (Replies.Count > 0)
                    foreach (var b in Replies[Math.Min(Requests.Count, Replies.Count) - 1]) _in.Enqueue(b);
            }

            public int Read(byte[] buffer, int offset, int count)
            {
                // No pending bytes always means a timeout, which is how a silent device shows up.
                if (_in.Count == 0) throw new TimeoutException("The operation has timed out.");
                var n = 0;
                while (n < count && _in.Count > 0) buffer[offset + n++] = _in.Dequeue();
                return n;
            }
        }

        private readonly List<FakePort> _ports = new();
        private readonly List<byte[]> _replies = new();
        private readonly Manager _manager;
        private readonly ModbusSerialSettings _settings = new ModbusSerialSettings(true, SupportedBaudrates.Baud_9600);

        public ModbusSerialTests()
        {
            _manager = new Manager(s =>
            {
                var port = new FakePort();
                port.Replies.AddRange(_replies);
                _ports.Add(port);
                return port;
            }, (family, timeout) => throw new NotSupportedException());
        }

        /// <summary>
        /// ASCII frames get CR LF appended. RTU text has its spaces removed and is parsed as hex
        /// bytes.
        /// </summary>
        private static byte[] Frame(string text) =>
            text.StartsWith(":") ? Encoding.ASCII.GetBytes(text + "\r\n") : Convert.FromHexString(text.Replace(" ", ""));

        private ISecureModbusMaster Master(bool ascii, params string[] replies)
        {
            _replies.AddRange(replies.Select(Frame));
            return ascii ? _manager.GetModbusAscii(_settings) : _manager.GetModbusRtu(_settings);
        }

        [Theory]
        [InlineData(false, "01 03 00 00 00 02 C4 0B", "01 03 04 00 0A 00 14 DA 3E")]
        [InlineData(true, ":010300000002FA", ":010304000A0014DA")]
        public void ReadIsFramedWithChecksum(bool ascii, string request, string reply)
        {
            var master = Master(ascii, reply);
            Assert.Equal(new ushort[] { 10, 20 }, master.ReadHoldingRegisters(1, 0, 2));
            // Exactly one port was created and it received exactly one request, byte for byte the
            // expected frame including its checksum.
            Assert.Equal(Frame(request), _ports.Single().Requests.Single());
        }

        [Theory]
        [InlineData(false, "01 03 04 00 0A 00 14 DA 3F")]
        [InlineData(true, ":010304000A0014DB")]
        [InlineData(true, ":0103040X0A0014DA")]
        public void CorruptedReplyIsRetried(bool ascii, string corrupted)
        {
            var good = ascii ? ":010304000A0014DA" : "01 03 04 00 0A 00 14 DA 3E";
            var master = Master(ascii, corrupted, good);
            Assert.Equal(new ushort[] { 10, 20 }, master.ReadHoldingRegisters(1, 0, 2));
            // The corrupted reply cost one extra request, and the good reply answered the second.
            Assert.Equal(2, _ports.Single().Requests.Count);

            // Only corrupted replies: the retries (two) run out and the I/O error reaches the caller.
            _ports.Single().Replies.RemoveAt(1);
            Assert.Throws<IOException>(() => master.ReadHoldingRegisters(1, 0, 2));
            // Three more requests: the first attempt plus two retries, all answered with the
            // corrupted reply.
            Assert.Equal(5, _ports.Single().Requests.Count);
        }

        [Fact]
        public void ReplyNotMatchingTheRequestGivesTheMessagesTheDriversTest()
        {
            var master = Master(false, "01 03 02 00 0A 38 43");
            var ex = Assert.Throws<IOException>(() => master.ReadHoldingRegisters(1, 0, 2));
            Assert.Equal("Unexpected byte count. Expected 4, received 2.", ex.Message);

            // The port holds only this one reply, so replacing index 0 changes the answer to every
            // later request.
            _ports.Single().Replies[0] = Frame("01 06 04 00 00 10 89 36");
            ex = Assert.Throws<IOException>(() => master.WriteSingleRegister(1, 5, 16));
            Assert.Equal("Unexpected start address in response. Expected 5, received 1024.", ex.Message);
            Assert.Equal(Frame("01 06 00 05 00 10 98 07"), _ports.Single().Requests.Last());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SlaveBusyCountsAsAttemptOnlyWhenConfigured(bool slaveBusyUsesRetryCount)
        {
            var settings = new ModbusSerialSettings(slaveBusyUsesRetryCount, SupportedBaudrates.Baud_9600);
            // The first reply is a slave-busy exception, with code 6 as asserted. The second is a
            // good reply.
            _replies.AddRange(new[] { "01 83 06 C1 32", "01 03 04 00 0A 00 14 DA 3E" }.Select(Frame));
            var master = _manager.GetModbusRtu(settings);
            using (master.WithRetries(0))
            {
                // With retries set to zero, a busy reply that counts as an attempt ends the call
                // with that exception. If it does not count, the master asks again and gets the
                // good reply.
                if (slaveBusyUsesRetryCount)
                    Assert.Equal(6, Assert.Throws<Modbus.SlaveException>(() => master.ReadHoldingRegisters(1, 0, 2)).SlaveExceptionCode);
                else
                    Assert.Equal(new ushort[] { 10, 20 }, master.ReadHoldingRegisters(1, 0, 2));
            }
        }

        [Fact]
        public void FiveTimeoutsInARowReopenThePort()
        {
            var master = Master(false);
            for (var i = 0; i < 5; i++)
                Assert.Throws<TimeoutException>(() => master.ReadHoldingRegisters(1, 0, 2));
            // Five calls of three attempts each (one try plus two retries) make 15 requests. After
            // these failures the port is disposed and a new one is created and opened.
            Assert.Equal(15, _ports[0].Requests.Count);
            Assert.True(_ports[0].Disposed);
            Assert.Equal(2, _ports.Count);
            Assert.True(_ports[1].IsOpen);
        }

        [Theory]
        [InlineData(false, SupportedBaudrates.Baud_9600, Parity.Even, false)]
        [InlineData(true, SupportedBaudrates.Baud_9600, Parity.Even, true)]
        [InlineData(false, SupportedBaudrates.Baud_19200, Parity.Even, true)]
        [InlineData(false, SupportedBaudrates.Baud_9600, Parity.None, true)]
        public void SharedPortRefusesOtherSettings(bool ascii, SupportedBaudrates baud, Parity parity, bool conflict)
        {
            // The first master uses RTU at 9600 baud with the default parity of the two-argument
            // settings. The rows show that this default matches Parity.Even.
            var first = Master(false);
            var settings = new ModbusSerialSettings(true, baud, parity);
            Func<ISecureModbusMaster> get = () => ascii ? _manager.GetModbusAscii(settings) : _manager.GetModbusRtu(settings);
            // Identical settings return the same master instance. A different framing, baud rate
            // or parity is refused. In neither case is a second port opened.
            if (conflict)
                Assert.Throws<WrongChargePointConfigException>(get);
            else
                Assert.Same(first, get());
            Assert.Single(_ports);
        }
    }
}

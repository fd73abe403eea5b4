/*
 * Tests Modbus TCP masters against a local ModbusDeviceServer. Register contents come from a
 * temporary data file, and the server listens on a free port chosen through Start(0). Each test
 * instance gets its own file and server, and Dispose removes both. The manager's serial port
 * factory throws, because these tests open only TCP masters. That same manager builds every master
 * in these tests.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ModbusCommunicationManager;
using ModbusCommunicationManager.IO.Adapter;
using ModbusCommunicationManager.Settings;
using ModbusDevice;
using Manager = ModbusCommunicationManager.ModbusCommunicationManager;

namespace ModbusCommunicationManagerTests
{
    /// <summary>Masters from CreateModbusIP against the device stand-in on 127.0.0.1.</summary>
    public class ModbusIpTests : IDisposable
    {
        private readonly string _dataFile = Path.GetTempFileName();
        private readonly ModbusDeviceServer _device;
        /// <summary>
        /// The second factory opens a TcpClient for the requested address family with the given
        /// timeout.
        /// </summary>
        private readonly Manager _manager = new Manager(s => throw new NotSupportedException(),
            (family, timeout) => new TcpClientAdapter(new TcpClient(family), timeout));

        public ModbusIpTests()
        {
            File.WriteAllText(_dataFile, "1 hr 100 230 231 0\n1 ir 0 16\n");
            _device = new ModbusDeviceServer(_dataFile) { Log = TextWriter.Null }.Start(0);
        }

        public void Dispose()
        {
            _device.Dispose();
            File.Delete(_dataFile);
        }

        private ISecureModbusMaster Connect(int port) =>
            _manager.CreateModbusIP(new ModbusIpSettings(new IPEndPoint(IPAddress.Loopback, port), false));

        [Fact]
        public void ReadsAndWritesRegistersOfTheDevice()
        {
            using var master = Connect(_device.Port);
            // Reads holding registers from 100 and an input register at 0, matching the data file.
            Assert.Equal(new ushort[] { 230, 231 }, master.ReadHoldingRegisters(1, 100, 2));
            Assert.Equal(new ushort[] { 16 }, master.ReadInputRegisters(1, 0, 1));

            master.WriteSingleRegister(1, 100, 32);
            // WithRetries is disposable, which limits the retry count to this single write.
            using (master.WithRetries(0))
                master.WriteMultipleRegisters(1, 101, new ushort[] { 7, 8 });
            Assert.Equal((ushort)8, _device.Get(1, "hr", 102));
            // Changed on the device side behind the master's back. Reading 9 shows that the master
            // fetches current device values.
            _device.Set(1, "hr", 101, 9);
            Assert.Equal(new ushort[] { 32, 9, 8 }, master.ReadHoldingRegisters(1, 100, 3));
        }

        [Fact]
        public void ExceptionReplyReachesCallerAsSlaveException()
        {
            using var master = Connect(_device.Port);
            // Register 500 is not in the data file, so the device answers with exception code 2.
            // The resulting exception is both the Modbus and the NModbus SlaveException type.
            var ex = Assert.Throws<Modbus.SlaveException>(() => master.ReadHoldingRegisters(1, 500, 1));
            Assert.Equal(2, ex.SlaveExceptionCode);
            Assert.IsAssignableFrom<NModbus.SlaveException>(ex);
            Assert.Equal(ModbusError.ModbusException, ModbusErrorHelper.GetModbusErrorFromException(ex));
        }

        [Fact]
        public void RefusedConnectionOrSilentDeviceIsATimeout()
        {
            // Port 0 lets the OS pick a free port. The listener accepts connections but never
            // answers them.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using (var silent = Connect(port))
            using (silent.WithRetries(0))
                Assert.Throws<TimeoutException>(() => silent.ReadHoldingRegisters(1, 100, 1));

            listener.Stop();
            // Once the listener is stopped, the connect attempt itself fails. The refused
            // connection is also reported as a TimeoutException and maps to ModbusError.Timeout.
            var ex = Assert.Throws<TimeoutException>(() => Connect(port));
            Assert.Equal(ModbusError.Timeout, ModbusErrorHelper.GetModbusErrorFromException(ex));
        }
    }
}

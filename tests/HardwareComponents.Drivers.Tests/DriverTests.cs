/*
 * Runs each wallbox driver against an in-process Modbus device server loaded from a per-make data
 * file, then checks the events the driver raises and the registers it writes. Start builds the
 * data file, starts the server on port 0 and reads back the port it uses. It then creates a Modbus
 * communication manager and one charge point per socket, and registers everything in a cleanup
 * list that Dispose works through after each test. Serial makes go through SerialLine, which turns
 * their RTU or ASCII frames into Modbus TCP requests to the same server. Errors the driver reports
 * are kept per register in ErrorLog, and the last value of each event is kept in Seen, which the
 * tests poll.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ErrorHandler;
using ErrorHandler.Errors;
using ErrorHandler.Errors.ChargePointCore;
using ErrorHandler.Interfaces;
using HardwareComponents;
using HardwareComponents.ChargePoints;
using HardwareComponents.ChargePoints.Implementations;
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponentsShared.DataTypes;
using HardwareComponentsShared.Events;
using ModbusCommunicationManager.Interfaces;
using ModbusCommunicationManager.IO.Adapter;
using ModbusDevice;
using UnitValues;
using Manager = ModbusCommunicationManager.ModbusCommunicationManager;

namespace HardwareComponents.Drivers.Tests
{
    /// <summary>
    /// Each wallbox driver as EChargeIIApp's ChargePointManager creates it (ChargePointParameters, wrapped in
    /// ChargePoint) against the Modbus device stand-in on 127.0.0.1, loaded with that make's registers
    /// from data/. Serial makes reach the stand-in through an in-memory line that reframes RTU/ASCII.
    /// </summary>
    public class DriverTests : IDisposable
    {
        /// <summary>
        /// Upper bound for every poll in WaitFor and for each awaited driver call.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Dispose works through this list in order: charge points first, then the server, then the
        /// manager.
        /// </summary>
        private readonly List<IDisposable> _cleanup = new();

        private sealed class ErrorLog : IChargePointCoreErrorDelegate
        {
            /// <summary>
            /// Errors not tied to a register, true while they are set.
            /// </summary>
            public readonly ConcurrentDictionary<FunctionUnspecificErrors, bool> Unspecific = new();
            /// <summary>
            /// Holds the last relation and error per register identifier, overwritten on every
            /// report, including NoError after a success.
            /// </summary>
            public readonly ConcurrentDictionary<ushort, (ErrorToOperationRelationship, FunctionSpecificErrors)> ByRegister = new();
            public void SetError(ErrorToOperationRelationship relation, FunctionSpecificErrors error, ushort id) => ByRegister[id] = (relation, error);
            public void SetError(FunctionUnspecificErrors error) => Unspecific[error] = true;
            public void UnsetError(FunctionUnspecificErrors error) => Unspecific[error] = false;
            /// <summary>
            /// An error that was never reported counts as not set.
            /// </summary>
            public bool IsSet(FunctionUnspecificErrors error) => Unspecific.TryGetValue(error, out var set) && set;
        }

        /// <summary>Last value of each event the charge point raised.</summary>
        private sealed class Seen
        {
            /// <summary>
            /// The fields are volatile so the polling test thread sees values written by event
            /// handlers that may run on other threads. Each stays null until its first event.
            /// </summary>
            public volatile object Status, Car, Charging, CurrentSum, PowerSum, Connected, Energy;

            public Seen(IChargePoint cp)
            {
                cp.StatusChanged += (_, e) => Status = e.Value;
                cp.CarConnectionChanged += (_, e) => Car = e.Value;
                cp.ChargingStateChanged += (_, e) => Charging = e.Value;
                cp.ConnectedChanged += (_, e) => Connected = e.Value;
                // Meter events are subscribed only when the charge point reports a meter type, so
                // otherwise those fields stay null.
                if (cp.GetElectricMeterType() == null) return;
                cp.ChargingCurrentSumChanged += (_, e) => CurrentSum = e.Value;
                cp.ChargingPowerSumChanged += (_, e) => PowerSum = e.Value;
                cp.EnergyConsumptionTotalChanged += (_, e) => Energy = e.Value;
            }
        }

        private sealed class Rig
        {
            public ModbusDeviceServer Device;
            public readonly List<(IChargePoint Cp, ErrorLog Errors, Seen Seen)> Sockets = new();
            /// <summary>
            /// The first socket, which is the only one for every make except alfen.
            /// </summary>
            public IChargePoint Cp => Sockets[0].Cp;
            public ErrorLog Errors => Sockets[0].Errors;
            public Seen Seen => Sockets[0].Seen;
        }

        /// <summary>
        /// Serial line stand-in: the request frame the master writes (RTU with CRC or ASCII with LRC) goes to
        /// the device stand-in as Modbus TCP, and its reply is framed back the same way.
        /// </summary>
        private sealed class SerialLine : ISerialPortAdapter
        {
            private readonly bool _ascii;
            private readonly TcpClient _tcp;
            /// <summary>
            /// Reply bytes waiting for Read, filled by each Write.
            /// </summary>
            private readonly Queue<byte> _in = new();

            public SerialLine(int port, bool ascii)
            {
                _ascii = ascii;
                // Connects once to the server's port, and the two-second receive timeout bounds
                // every reply.
                _tcp = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 2000 };
            }

            public int InfiniteTimeout => -1;
            public int ReadTimeout { get; set; }
            public int WriteTimeout { get; set; }
            public bool IsOpen => true;
            public void Open() { }
            public void DiscardInBuffer() => _in.Clear();
            public void Dispose() => _tcp.Dispose();

            public void Write(byte[] buffer, int offset, int count)
            {
                // Copies only the written span of the buffer.
                var frame = buffer.Skip(offset).Take(count).ToArray();
                // ASCII frames lose the leading colon and the trailing LRC and CR LF, five
                // characters in all, before the hex is decoded. For example, :010300000001FB
                // followed by CR LF is 17 characters, which leaves 12 hex digits for six bytes.
                // RTU frames lose their two CRC bytes.
                var adu = _ascii ? Convert.FromHexString(Encoding.ASCII.GetString(frame, 1, count - 5)) : frame[..^2];
                var stream = _tcp.GetStream();
                // Writes an MBAP header with transaction 1, protocol 0, and the unit id plus PDU
                // length in its low byte, followed by those bytes.
                stream.Write(new byte[] { 0, 1, 0, 0, 0, (byte)adu.Length }.Concat(adu).ToArray());
                var header = new byte[6];
                stream.ReadExactly(header);
                // header[5] is the low byte of the reply's length, so this reads the unit id and
                // PDU that follow the header.
                var reply = new byte[header[5]];
                stream.ReadExactly(reply);
                // The reply is framed back the way the master expects. ASCII gets a colon, the
                // hex, the LRC as the two's complement of the byte sum, and CR LF. RTU gets the
                // CRC appended. For reply bytes 01 03 02 00 0A the sum is 16, so the LRC is F0.
                var framed = _ascii
                    ? Encoding.ASCII.GetBytes(":" + Convert.ToHexString(reply) + Convert.ToHexString(new[] { (byte)-reply.Sum(b => b) }) + "\r\n")
                    : reply.Concat(Crc(reply)).ToArray();
                foreach (var b in framed) _in.Enqueue(b);
            }

            public int Read(byte[] buffer, int offset, int count)
            {
                // Reading with nothing queued throws a timeout, as a serial port does when no byte
                // arrives in time.
                if (_in.Count == 0) throw new TimeoutException("No reply on the serial line.");
                var n = 0;
                while (n < count && _in.Count > 0) buffer[offset + n++] = _in.Dequeue();
                return n;
            }

            private static byte[] Crc(byte[] data)
            {
                // Modbus CRC-16 starts at 0xFFFF, folds in each byte and shifts right eight times,
                // applying 0xA001 whenever the bit shifted out was set.
                ushort crc = 0xFFFF;
                foreach (var b in data)
                {
                    crc ^= b;
                    for (var bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
                }
                // The low byte comes first, the order in which RTU frames carry the CRC.
                return new[] { (byte)crc, (byte)(crc >> 8) };
            }
        }

        /// <summary>
        /// Starts the stand-in with the make's data (without the "id" lines if asked, later lines overriding
        /// earlier ones, a line "-start" dropping the data lines that begin with start) and connects the driver.
        /// </summary>
        private Rig Start(string make, bool withIdentification = true, params string[] moreLines)
        {
            // Without identification, every line containing # id is dropped. An entry of moreLines
            // such as -1 hr 716 drops the data lines that begin with 1 hr 716. The remaining
            // entries of moreLines are appended after the file's own lines.
            var lines = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "data", make + ".txt"))
                .Where(l => withIdentification || !l.Contains("# id"))
                .Where(l => !moreLines.Any(m => m.StartsWith('-') && l.StartsWith(m[1..])))
                .Concat(moreLines.Where(m => !m.StartsWith('-')));
            var file = Path.GetTempFileName();
            File.WriteAllLines(file, lines);
            var rig = new Rig { Device = new ModbusDeviceServer(file) { Log = TextWriter.Null }.Start(0) };
            // The temporary data file is deleted once the server has been started from it.
            File.Delete(file);
            _cleanup.Add(rig.Device);

            // Every serial line the manager opens is a new SerialLine to this server, using ASCII
            // only for abl. TCP connections use ordinary adapters.
            var manager = new Manager(_ => new SerialLine(rig.Device.Port, make == "abl"),
                (family, timeout) => new TcpClientAdapter(new TcpClient(family), timeout));
            var endPoint = new IPEndPoint(IPAddress.Loopback, rig.Device.Port);
            // The setpoint limits of 6 to 16 A and the temperature warning limits of 59 and 60
            // degrees are the same for every make.
            var limits = new CurrentLimits(new Ampere(6), new Ampere(16));
            ChargePointParameters P(uint slot, int unit, ErrorLog errors) =>
                new(slot, endPoint, unit, limits, new TemperatureWarningLimits(new DegCelsius(59), new DegCelsius(60)), errors);

            if (make == "alfen")
            {
                // Both sockets of one station share the multi charge point, as ChargePointManager sets it up.
                var station = new MultiChargePointAlfen(endPoint);
                foreach (var unit in new[] { 1, 2 })
                {
                    var errors = new ErrorLog();
                    var cp = station.CreateInstance(P((uint)unit, unit, errors), PhaseRotation.L123);
                    rig.Sockets.Add((cp, errors, new Seen(cp)));
                }
            }
            else
            {
                var errors = new ErrorLog();
                var p = P(1, 1, errors);
                // Every other make maps to its core driver, wrapped in ChargePoint, and an unknown
                // make throws.
                IChargePointCore core = make switch
                {
                    "keba" => new ChargePointKeba(p),
                    "xtrapremium" => new ChargePointMennekes_XtraPremium(p),
                    "goe" => new ChargePointGoeChargerGeminiFlex(p),
                    "schneider" => new ChargePointSchneiderEvLink(p),
                    "abl" => new ChargePointABL(p),
                    "amtron" => new ChargePointMennekesAmtronCompact(p),
                    "bender" => new ChargePointEbee(p),
                    "heidelberg" => new ChargePointHeidelbergConnectHome(p),
                    "abbterra" => new ChargePointAbbTerraAc(p),
                    "schrack" => new ChargePointSchrackIChargeCion(p),
                    "stoehr" => new ChargePointStoehr(p),
                    _ => throw new ArgumentException(make)
                };
                var cp = new ChargePoint(core);
                rig.Sockets.Add((cp, errors, new Seen(cp)));
            }

            // Inserting the sockets in reverse at the front puts them into the cleanup list in
            // their own order, ahead of the server.
            foreach (var socket in rig.Sockets.AsEnumerable().Reverse())
            {
                _cleanup.Insert(0, socket.Cp);
                socket.Cp.InitModbusConnection(manager);
            }
            _cleanup.Add(manager);
            // Only the first socket's connecting is started.
            rig.Cp.StartConnecting();
            return rig;
        }

        private static void WaitFor(Func<bool> condition, string what)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 50 ms and fails once the 15-second timeout has passed.
            while (!condition())
            {
                if (watch.Elapsed > Timeout) Assert.Fail("Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        private static ushort[] Registers(Rig rig, byte unit, ushort start, int count) =>
            Enumerable.Range(start, count).Select(a => rig.Device.Get(unit, "hr", (ushort)a) ?? 0xDEAD).ToArray();

        public void Dispose()
        {
            foreach (var item in _cleanup)
            {
                // Charge points stop connecting before they are disposed.
                if (item is IChargePoint cp) cp.StopConnecting();
                item.Dispose();
            }
        }

        /// <summary>
        /// Each row gives the make, its setpoint register, and the raw words a 10 A setpoint is
        /// expected to write there, one or two per make.
        /// </summary>
        [Theory]
        [InlineData("keba", 5004, new ushort[] { 10000 })]
        [InlineData("xtrapremium", 1024, new ushort[] { 10 })]
        [InlineData("goe", 211, new ushort[] { 10 })]
        [InlineData("schneider", 67, new ushort[] { 10 })]
        [InlineData("abl", 20, new ushort[] { 166 })]
        [InlineData("amtron", 770, new ushort[] { 0x4120, 0 })]
        [InlineData("alfen", 1210, new ushort[] { 0x4120, 0 })]
        [InlineData("bender", 1000, new ushort[] { 10 })]
        [InlineData("heidelberg", 261, new ushort[] { 100 })]
        [InlineData("abbterra", 16640, new ushort[] { 0, 10000 })]
        [InlineData("schrack", 101, new ushort[] { 10 })]
        public void DriverConnectsReportsChargingAndWritesSetpoint(string make, int register, ushort[] written)
        {
            var rig = Start(make);
            // Meter values are checked only for makes whose charge point reports a meter type.
            var meter = rig.Cp.GetElectricMeterType() != null;

            // Every event that the data file's charging state produces must have arrived before
            // the checks run.
            WaitFor(() => rig.Seen.Charging != null && rig.Seen.Car != null && (!meter || rig.Seen.CurrentSum != null && rig.Seen.PowerSum != null),
                "status, car connection, current and power");
            Assert.Equal(ConnectedEventArgs.ConnectedState.Connected, rig.Seen.Connected);
            Assert.False(rig.Errors.IsSet(FunctionUnspecificErrors.WrongComponentFound));
            Assert.Equal(ChargePointStatus.Charging, rig.Seen.Status);
            Assert.Equal(CarConnection.Connected, rig.Seen.Car);
            Assert.Equal(OperatingState.Started, rig.Seen.Charging);
            if (meter)
            {
                // The sums over the phases are compared to one decimal place.
                Assert.Equal(32, ((CurrentValue)rig.Seen.CurrentSum).AsAmpere, 1);
                Assert.Equal(7360, ((PowerValue)rig.Seen.PowerSum).AsWatt, 1);
            }

            // The awaited write is checked both in the server's registers and in the error log,
            // which records NoError for the setpoint register on success.
            rig.Cp.SetChargingCurrentSetpoint(new Ampere(10)).Wait(Timeout);
            Assert.Equal(written, Registers(rig, 1, (ushort)register, written.Length));
            Assert.Equal((ErrorToOperationRelationship.Write, FunctionSpecificErrors.NoError), rig.Errors.ByRegister[(ushort)register]);
        }

        [Fact]
        public void AlfenSocketsOfOneStationReportAndAreSetApart()
        {
            var rig = Start("alfen");
            // The second socket, unit 2, has no car in the data, while the first socket is
            // charging.
            var free = rig.Sockets[1];

            WaitFor(() => free.Seen.Status != null && free.Seen.Car != null && rig.Seen.Status != null, "both sockets");
            Assert.Equal(ChargePointStatus.Available, free.Seen.Status);
            Assert.Equal(CarConnection.Disconnected, free.Seen.Car);
            Assert.Equal(ChargePointStatus.Charging, rig.Seen.Status);

            free.Cp.SetChargingCurrentSetpoint(new Ampere(8)).Wait(Timeout);
            // Unit 1 keeps its own words, which shows the setpoint reached unit 2 alone.
            Assert.Equal(new ushort[] { 0x4100, 0 }, Registers(rig, 2, 1210, 2));
            Assert.Equal(new ushort[] { 0x4180, 0 }, Registers(rig, 1, 1210, 2));
        }

        [Fact]
        public void KebaThatLeavesAnInterruptionOnItsOwnIsDisabledAgain()
        {
            var rig = Start("keba");
            WaitFor(() => rig.Seen.Status != null, "status");
            rig.Cp.SwitchInterruptionState(InterruptionState.Interrupted).Wait(Timeout);
            Assert.Equal((ushort)0, rig.Device.Get(1, "hr", 5014));

            // The box re-enables itself and keeps charging: the next status poll disables it again.
            rig.Device.Set(1, "hr", 5014, 1);
            WaitFor(() => rig.Device.Get(1, "hr", 5014) == 0, "the disable write");
        }

        [Fact]
        public void XtraPremiumStopWritesCommandThree()
        {
            // Autostart off: with it on, the driver refuses start/stop.
            var rig = Start("xtrapremium", true, "1 di 525 0");
            WaitFor(() => rig.Seen.Status != null, "status");

            rig.Cp.SwitchOperationState(OperatingState.Stopped).Wait(Timeout);

            Assert.Equal((ushort)3, rig.Device.Get(1, "hr", 1025));
        }

        [Fact]
        public void BenderOnTheOlderProtocolCountsWholeKilowattHours()
        {
            // Without the precise register 716 the driver reads 200-205: 2 kWh, 345 Wh and 0 Wh.
            var rig = Start("bender", true, "-1 hr 716", "1 hr 200 0 2 0 345 0 0");
            WaitFor(() => rig.Seen.Energy != null, "energy");

            // 2 kWh plus 345 Wh gives 2345 Wh.
            Assert.Equal(2345, ((EnergyValue)rig.Seen.Energy).AsWattHour, 1);
        }

        [Fact]
        public void KebaUnlockWritesZero()
        {
            var rig = Start("keba");
            WaitFor(() => rig.Seen.Status != null, "status");

            rig.Cp.UnlockCarConnection().Wait(Timeout);

            Assert.Equal((ushort)0, rig.Device.Get(1, "hr", 5012));
        }

        /// <summary>
        /// Every make, alfen with both of its sockets, is started without the identification lines
        /// of its data file.
        /// </summary>
        [Theory]
        [InlineData("keba")]
        [InlineData("xtrapremium")]
        [InlineData("goe")]
        [InlineData("schneider")]
        [InlineData("abl")]
        [InlineData("amtron")]
        [InlineData("alfen")]
        [InlineData("bender")]
        [InlineData("heidelberg")]
        [InlineData("abbterra")]
        [InlineData("schrack")]
        [InlineData("stoehr")] // refuses every box of its make
        public void WrongIdentificationGivesWrongComponentError(string make)
        {
            var rig = Start(make, withIdentification: false);

            foreach (var socket in rig.Sockets)
            {
                // Each socket reports a wrong component rather than an unreachable one, and never
                // reaches Connected.
                Assert.True(socket.Errors.IsSet(FunctionUnspecificErrors.WrongComponentFound));
                Assert.False(socket.Errors.IsSet(FunctionUnspecificErrors.NotReachable));
                Assert.NotEqual(ConnectedEventArgs.ConnectedState.Connected, socket.Seen.Connected);
            }
        }

        /// <summary>
        /// Each row gives the make, a setpoint the make must reject (NaN for schneider and bender),
        /// and its setpoint register.
        /// </summary>
        [Theory]
        [InlineData("keba", 64, 5004)]
        [InlineData("xtrapremium", 33, 1024)]
        [InlineData("goe", 21, 211)]
        [InlineData("schneider", double.NaN, 67)]
        [InlineData("abl", 5, 20)]
        [InlineData("amtron", 17, 770)]
        [InlineData("alfen", 33, 1210)]
        [InlineData("bender", double.NaN, 1000)]
        [InlineData("heidelberg", 17, 261)]
        [InlineData("abbterra", 33, 16640)]
        [InlineData("schrack", 256, 101)]
        public void SetpointOutsideTheMakesRangeIsRejected(string make, double ampere, int register)
        {
            var rig = Start(make);
            WaitFor(() => rig.Seen.Status != null, "status");
            // Two words are captured so that two-register setpoints are covered too.
            var before = Registers(rig, 1, (ushort)register, 2);

            rig.Cp.SetChargingCurrentSetpoint(new Ampere(ampere)).Wait(Timeout);

            // The rejection is reported as a write error on the setpoint register, and the
            // registers keep their earlier words.
            Assert.Equal((ErrorToOperationRelationship.Write, FunctionSpecificErrors.ValueOutOfRange), rig.Errors.ByRegister[(ushort)register]);
            Assert.Equal(before, Registers(rig, 1, (ushort)register, 2));
        }
    }
}

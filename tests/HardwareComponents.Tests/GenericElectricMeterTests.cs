/*
 * Runs GenericElectricMeter end to end against a local Modbus device server, whose registers come
 * from a temporary data file, through a real ModbusCommunicationManager over TCP. Each test builds
 * a RegistersConfiguration naming the current, power, energy and error registers to poll. It then
 * connects through Connect, which records every meter event as a short string. Polling is driven
 * by the ManualScheduler or a real Scheduler, and the asserts check the recorded strings. The
 * FakeClock moves time forward for energy integration without waiting. Dispose stops the device
 * and the manager and deletes the data file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using HardwareComponents;
using HardwareComponents.ChargePoints;
using HardwareComponents.Decoders;
using HardwareComponents.ElectricMeters;
using HardwareComponentsShared.DataTypes;
using HardwareComponentsShared.Events;
using ModbusCommunicationManager.IO.Adapter;
using ModbusCommunicationManager.Settings;
using ModbusDevice;
using Schedulers;
using UnitValues;
using Endianness = HardwareComponents.Decoders.ElectricMeterValueDecoder.Endianness;
using Manager = ModbusCommunicationManager.ModbusCommunicationManager;

namespace HardwareComponentsTests
{
    /// <summary>GenericElectricMeter reading the Modbus device stand-in on 127.0.0.1.</summary>
    public class GenericElectricMeterTests : IDisposable
    {
        /// <summary>
        /// Holds the register table that the device server loads in the constructor; it is deleted
        /// in Dispose.
        /// </summary>
        private readonly string _dataFile = Path.GetTempFileName();
        private readonly ModbusDeviceServer _device;
        /// <summary>
        /// The first factory throws NotSupportedException, so these tests rely on the second, which
        /// wraps a TcpClient for the requested address family in a TcpClientAdapter with the given
        /// timeout.
        /// </summary>
        private readonly Manager _manager = new Manager(s => throw new NotSupportedException(),
            (family, timeout) => new TcpClientAdapter(new TcpClient(family), timeout));
        private readonly ManualScheduler _scheduler = new ManualScheduler();
        private readonly FakeClock _clock = new FakeClock();
        /// <summary>
        /// Handlers may fire on the real scheduler's thread, so adding to this list and the wait
        /// loop's check both lock it.
        /// </summary>
        private readonly List<string> _events = new List<string>();

        public GenericElectricMeterTests()
        {
            // currents in mA (ir 0..2), power in W (hr 10..12), energy in Wh as UInt32 (hr 20..27: L1, L2, L3, sum), error (hr 30)
            File.WriteAllText(_dataFile, "1 ir 0 6000 7000 8000\n1 hr 10 1380 1610 1840\n1 hr 20 0 1000 0 2000 0 3000 0 7000\n1 hr 30 0\n");
            // Start(0) lets the operating system pick a free port, which Connect reads back
            // through _device.Port; TextWriter.Null silences the server's log.
            _device = new ModbusDeviceServer(_dataFile) { Log = TextWriter.Null }.Start(0);
        }

        public void Dispose()
        {
            _device.Dispose();
            _manager.Dispose();
            File.Delete(_dataFile);
        }

        /// <summary>
        /// Currents are read as Int16 from input registers 0, 1 and 2 with no sum register, so the
        /// stored 6000, 7000 and 8000 mA surface as 6, 7 and 8 A. Passing another l1 address points
        /// L1 at a register the device lacks.
        /// </summary>
        private static RegistersConfiguration<CurrentValue> Currents(ushort? l1 = 0) =>
            new RegistersConfiguration<CurrentValue>(l1, 1, 2, null, ModbusRegisterType.InputRegister, new Int16Decoder(1, "I", Endianness.LittleEndian, 1));

        /// <summary>
        /// Powers come from holding registers 10 to 12 as UInt16, with no sum register, so the
        /// meter has to add the phases itself.
        /// </summary>
        private static RegistersConfiguration<PowerValue> Powers() =>
            new RegistersConfiguration<PowerValue>(10, 11, 12, null, ModbusRegisterType.HoldingRegister, new UInt16Decoder(1, "P", Endianness.LittleEndian, 1));

        private void Log(string e)
        {
            lock (_events) _events.Add(e);
        }

        /// <summary>
        /// All handlers are attached before InitModbusConnection and StartConnecting, so events
        /// from the first connection attempt are captured. The port argument overrides the device's
        /// port.
        /// </summary>
        private GenericElectricMeter Connect(RegistersConfiguration config, IScheduler scheduler = null, int? port = null)
        {
            var meter = new GenericElectricMeter(1, 1, config,
                new ModbusAccessProvider(new ModbusIpSettings(new IPEndPoint(IPAddress.Loopback, port ?? _device.Port), false)),
                scheduler ?? _scheduler, _clock);
            meter.ChargingCurrentL1Changed += (s, e) => Log("I1 " + e.Value.AsAmpere);
            meter.ChargingCurrentL2Changed += (s, e) => Log("I2 " + e.Value.AsAmpere);
            meter.ChargingCurrentL3Changed += (s, e) => Log("I3 " + e.Value.AsAmpere);
            meter.ChargingCurrentSumChanged += (s, e) => Log("I " + e.Value.AsAmpere);
            meter.ChargingCurrentHighestPhaseValueChanged += (s, e) => Log("Imax " + e.Value.AsAmpere);
            meter.ChargingPowerL1Changed += (s, e) => Log("P1 " + e.Value.AsWatt);
            meter.ChargingPowerSumChanged += (s, e) => Log("P " + e.Value.AsWatt);
            meter.EnergyConsumptionTotalChanged += (s, e) => Log("E " + e.Value.AsWattHour);
            meter.ElectricMeterErrorChanged += (s, e) => Log("error " + e.IsActive);
            // Only activations are logged, tagged with the identifier; the unreadable-register
            // test expects that to be address 5.
            meter.CommErrorChanged += (s, e) => { if (e.IsActive) Log("comm " + e.Identifier); };
            meter.ReachableErrorChanged += (s, e) => Log("unreachable " + e.IsActive);
            meter.ConnectedChanged += (s, e) => Log(e.Value.ToString());
            meter.InitModbusConnection(_manager);
            meter.StartConnecting();
            return meter;
        }

        [Fact]
        public void PollsCurrentPowerAndEnergyWithTheRealScheduler()
        {
            using var scheduler = new Scheduler(1);
            using var meter = Connect(new RegistersConfiguration(Currents(), Powers(),
                new RegistersConfiguration<EnergyValue>(20, 22, 24, 26, ModbusRegisterType.HoldingRegister, new UInt32Decoder(1, "E", Endianness.LittleEndian, 1)), null), scheduler);
            // Waits up to five seconds because the real scheduler runs jobs on its own timing.
            // Stopping it before the asserts ends further polling.
            var deadline = DateTime.UtcNow.AddSeconds(5);
            // the energy job runs after the current and power job of the same cycle
            while (DateTime.UtcNow < deadline)
            {
                lock (_events) if (_events.Contains("E 7000")) break;
                System.Threading.Thread.Sleep(20);
            }
            scheduler.Stop();

            Assert.Contains("Connected", _events);
            Assert.Contains("unreachable False", _events);
            Assert.Contains("I1 6", _events);
            Assert.Contains("I3 8", _events);
            // The sum is 6+7+8 = 21 A and the highest phase is 8 A. Power is 1380+1610+1840 = 4830
            // W. Energy 7000 Wh comes from the sum pair at 26, not from the phases.
            Assert.Contains("I 21", _events);
            Assert.Contains("Imax 8", _events);
            Assert.Contains("P1 1380", _events);
            Assert.Contains("P 4830", _events);
            Assert.Contains("E 7000", _events);
        }

        [Fact]
        public void EnergyWithoutSumRegisterAddsThePhases()
        {
            using var meter = Connect(new RegistersConfiguration(Currents(), null,
                new RegistersConfiguration<EnergyValue>(20, 22, 24, null, ModbusRegisterType.HoldingRegister, new UInt32Decoder(1, "E", Endianness.LittleEndian, 1)), null));
            _scheduler.RunAll();
            // With no sum register the phase pairs are added: 1000+2000+3000 = 6000 Wh, which
            // differs from the 7000 stored at 26.
            Assert.Contains("E 6000", _events);
        }

        [Fact]
        public void WithoutEnergyRegisterEnergyIsIntegratedFromPower()
        {
            // currents only: the power is derived at 230 V, 21 A -> 4830 W
            using var meter = Connect(new RegistersConfiguration(Currents(), null, null, null));
            // The counter starts at 1 kWh = 1000 Wh. Two cycles half an hour apart on the fake
            // clock add 4830 W * 0.5 h = 2415 Wh, so the last energy event is 3415 Wh.
            meter.SetEnergyConsumptionTotal(new KiloWattHour(1));
            _scheduler.RunAll();
            _clock.Now += TimeSpan.FromMinutes(30);
            _scheduler.RunAll();
            Assert.Contains("P 4830", _events);
            Assert.Equal("E 3415", _events.FindLast(e => e.StartsWith("E ")));
        }

        [Fact]
        public void ErrorRegisterReportsFromTheThresholdOn()
        {
            using var meter = Connect(new RegistersConfiguration(Currents(), null, null,
                new RegisterConfigurationError(30, ModbusRegisterType.HoldingRegister, new UInt16Decoder(1, "Err", Endianness.LittleEndian, 1), 2)));
            _scheduler.RunAll();
            // Raises the error register from 0 to exactly the threshold 2. The expected pair shows
            // that the first reading reports False and that a value equal to the threshold already
            // counts as an error.
            _device.Set(1, "hr", 30, 2);
            _scheduler.RunAll();
            Assert.Equal(new[] { "error False", "error True" }, _events.FindAll(e => e.StartsWith("error")));
        }

        [Fact]
        public void AnUnreadableRegisterDropsTheWholeCycle()
        {
            // L1 at an address the device does not have: exception reply, comm error, no values
            using var meter = Connect(new RegistersConfiguration(Currents(5), null, null, null));
            _scheduler.RunAll();
            // Address 5 lies outside the input registers 0..2. No current event of any kind (I1,
            // I, Imax) appears, even though L2 and L3 at 1 and 2 are readable.
            Assert.DoesNotContain(_events, e => e.StartsWith("I"));
            Assert.Contains("comm 5", _events);
        }

        [Fact]
        public void LostConnectionReportsDisconnectedAndUnreachable()
        {
            // a device that takes the connection and drops it at once
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The accept loop closes each client at once and ends when the listener is stopped in
            // the finally block.
            System.Threading.Tasks.Task.Run(async () => { while (true) (await listener.AcceptTcpClientAsync()).Close(); });
            try
            {
                using var meter = Connect(new RegistersConfiguration(Currents(), null, null, null), null, ((IPEndPoint)listener.LocalEndpoint).Port);
                // Connect leaves a job queued; after RunAll none is queued, so nothing polls once
                // the connection is lost.
                Assert.True(_scheduler.Running);
                _scheduler.RunAll();
                Assert.False(_scheduler.Running);
                // The exact order matters: reachable and connected first, then disconnected, then
                // unreachable.
                Assert.Equal(new[] { "unreachable False", "Connected", "Disconnected", "unreachable True" }, _events);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Theory]
        [InlineData(PhaseRotation.L123, 6, 7, 8)]
        [InlineData(PhaseRotation.L231, 7, 8, 6)]
        [InlineData(PhaseRotation.L321, 8, 6, 7)]
        public void PhaseRotationMapsHousePhasesToMeterPhases(PhaseRotation rotation, double l1, double l2, double l3)
        {
            using var meter = Connect(new RegistersConfiguration(Currents(), null, null, null));
            // The decorator's own L1 to L3 events carry the rotated values, so the handlers below
            // subscribe to it rather than to the meter.
            var rotated = new ElectricMeterWithPhaseRotation(meter, rotation);
            var seen = new double[3];
            rotated.ChargingCurrentL1Changed += (s, e) => seen[0] = e.Value.AsAmpere;
            rotated.ChargingCurrentL2Changed += (s, e) => seen[1] = e.Value.AsAmpere;
            rotated.ChargingCurrentL3Changed += (s, e) => seen[2] = e.Value.AsAmpere;
            _scheduler.RunAll();
            Assert.Equal(new[] { l1, l2, l3 }, seen);
        }

        [Fact]
        public void ChargePointWithExternalMeterAndDefaultRotationForwardsPhases()
        {
            var meter = Connect(new RegistersConfiguration(Currents(), null, null, null));
            // The charge point reads currents from the external meter; with the default rotation,
            // meter L2 (7000 mA) reaches its L2 event as 7 A.
            using var chargePoint = new ChargePoint(new FakeCore(new CurrentLimits()), meter);
            CurrentValue l2 = null;
            chargePoint.ChargingCurrentL2Changed += (s, e) => l2 = e.Value;
            _scheduler.RunAll();
            Assert.Equal(new Ampere(7), l2);
        }
    }
}

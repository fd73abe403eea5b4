using System.Collections.Generic;
using System.Linq;
using System.Net;
using EChargeIIApp.ETSConfiguration;
using EChargeIIApp.Exceptions;
using ErrorHandler.Interfaces;
using ModbusCommunicationManager;
using Component = EChargeIIApp.Exceptions.ComponentConfigException.Component;

namespace EChargeIIApp.Tests
{
    public class ChargePointManagerTests
    {
        private static IModbusCommunicationManager CommManager()
        {
            // All three master factories return the same fake master, so charge points and meters
            // of any connection type can be built. A test can override a single entry, as the
            // creation-failure test does for GetModbusAscii.
            var (comm, fake) = Fake<IModbusCommunicationManager>.Create();
            var master = Fake<ISecureModbusMaster>.Create().Proxy;
            foreach (var method in new[] { "CreateModbusIP", "GetModbusRtu", "GetModbusAscii" })
            {
                fake.Returns[method] = master;
            }
            return comm;
        }

        /// <summary>
        /// Defaults are port 502 and Modbus id 1, so two charge points made with the same IP
        /// collide on their endpoint.
        /// </summary>
        private static EtsChargePoint Tcp(ChargePointType type, string ip, int port = 502, byte id = 1) => new EtsChargePoint
        {
            ChargePointType = type, ChargePointModbusIpEndPoint = new IPEndPoint(IPAddress.Parse(ip), port), ModbusClientId = id,
            LoadCurrentMinAmpere = 6, LoadCurrentMaxAmpere = 16, TemperatureWarning = 60
        };

        private static EtsChargePoint Serial(ChargePointType type, byte id) => Tcp(type, "0.0.0.0", 502, id);

        /// <summary>
        /// The meter shares the charge point defaults of port 502 and id 1. Only its IP tells it
        /// apart from a TCP charge point, which is what the meter-duplicate case relies on.
        /// </summary>
        private static EtsChargePoint.ExternalElectricMeterConfig TcpMeter(string ip) => new EtsChargePoint.ExternalElectricMeterConfig
        {
            ConnectionType = EtsChargePoint.ModbusConnectionType.Tcp, ModbusClientId = 1,
            ExternalElectricMeterModbusIpEndPoint = new IPEndPoint(IPAddress.Parse(ip), 502),
            CurrentPowerConfig = EtsChargePoint.CurrentPowerConfigType.CurrentOnly, IsThreePhasesConnection = true,
            DecoderCurrent = EtsChargePoint.DecoderType.UInt, RegWidthCurrent = EtsChargePoint.RegisterWidthType.OneRegister_16Bits,
            RegAddrCurrentL1 = 1, RegAddrCurrentL2 = 2, RegAddrCurrentL3 = 3
        };

        /// <summary>
        /// Array entry i becomes configuration slot i. Record.Exception gives null when nothing is
        /// thrown, and the as cast also gives null for any other exception type.
        /// </summary>
        private static ComponentConfigException Create(ChargePointManager manager, params EtsChargePoint[] slots)
        {
            var cfg = new EtsConfiguration();
            slots.CopyTo(cfg.EtsChargePoints, 0);
            return Record.Exception(() => manager.CreateChargePoints(cfg, _ => Fake<IChargePointCoreErrorDelegate>.Create().Proxy,
                                                                        _ => Fake<IExternalElectricMeterErrorDelegate>.Create().Proxy)) as ComponentConfigException;
        }

        [Fact]
        public void CreateChargePoints_FillsTheConfiguredSlots_AndCosMapToThem()
        {
            // COs 60 and 80 are reported inactive and every other CO active.
            using var manager = new ChargePointManager(co => co != 60 && co != 80, CommManager());
            var keba = Tcp(ChargePointType.kebaKeContactP30CSeries_V3_10_16, "127.0.0.1");
            keba.ExternalElectricMeter = TcpMeter("127.0.0.2");

            Assert.Null(Create(manager, keba, Serial(ChargePointType.ablEMH1_1W2201, 2)));

            var entries = manager.ChargePointEntryCollection;
            Assert.Equal(ChargePointType.kebaKeContactP30CSeries_V3_10_16, entries[0].Value.ChargePointType);
            Assert.Equal(ChargePointType.ablEMH1_1W2201, entries[1].Value.ChargePointType);
            Assert.All(new uint[] { 2, 3, 4 }, i => Assert.Null(entries[i]));

            // The numbers tested fit 50 COs per slot, starting at 60: 110 is the first CO of slot
            // 1, 160 falls in the unused slot 2, and 49 lies below every slot.
            var forCo = manager.GetChargePointForCo(110);
            // Item2 is the 0-based slot index and Item3 the CO role within that slot.
            Assert.Equal((entries[1].Value.ChargePoint, 1u, CoChargePoint.CoControlChargeCurrentSetpoint), (forCo.Item1, forCo.Item2, forCo.Item3));
            // Inactive COs and unused slots give no charge point; the web page COs are always active.
            Assert.Null(manager.GetChargePointForCo(60).Item1);
            Assert.Same(entries[0].Value.ChargePoint, manager.GetChargePointForCo(80).Item1);
            Assert.Null(manager.GetChargePointForCo(160).Item1);
            Assert.Null(manager.GetChargePointForCo(49).Item1);
        }

        public static TheoryData<EtsChargePoint[], Component> Duplicates()
        {
            // This charge point has its own IP, but its meter takes the IP of the first charge
            // point, so only the meter conflicts.
            var withMeter = Tcp(ChargePointType.kebaKeContactP30CSeries_V3_10_16, "127.0.0.2");
            withMeter.ExternalElectricMeter = TcpMeter("127.0.0.1");
            return new TheoryData<EtsChargePoint[], Component>
            {
                { new[] { Tcp(ChargePointType.kebaKeContactP30CSeries_V3_10_16, "127.0.0.1"), Tcp(ChargePointType.ebeeAll_V5_12, "127.0.0.1") }, Component.ChargePoint },
                { new[] { Serial(ChargePointType.ablEMH1_1W2201, 3), Serial(ChargePointType.stoehrBaseLineRTU, 3) }, Component.ChargePoint },
                { new[] { Tcp(ChargePointType.kebaKeContactP30CSeries_V3_10_16, "127.0.0.1"), withMeter }, Component.ExternalElectricMeter },
            };
        }

        [Theory]
        [MemberData(nameof(Duplicates))]
        public void DuplicateIpOrModbusId_IsAConfigErrorOfThatSlot(EtsChargePoint[] slots, Component component)
        {
            using var manager = new ChargePointManager(_ => true, CommManager());

            var error = Create(manager, slots);

            // SlotsWithConfigError counts slots from 1, so the second array entry is key 2, while
            // ChargePointEntryCollection is indexed from 0.
            Assert.Equal(new Dictionary<uint, Component> { [2] = component }, error.SlotsWithConfigError);
            Assert.NotNull(manager.ChargePointEntryCollection[0]);
            // A faulty meter leaves its charge point in place.
            Assert.Equal(component == Component.ExternalElectricMeter, manager.ChargePointEntryCollection[1] != null);
        }

        [Fact]
        public void ModbusIdZeroOrIpZero_LeavesTheSlotUnused()
        {
            using var manager = new ChargePointManager(_ => true, CommManager());

            Assert.Null(Create(manager, Serial(ChargePointType.ablEMH1_1W2201, 0), Tcp(ChargePointType.kebaKeContactP30CSeries_V3_10_16, "0.0.0.0")));
            Assert.All(manager.ChargePointEntryCollection.Values, Assert.Null);
        }

        [Fact]
        public void ASlotWhoseCreationThrew_DoesNotHideTheLaterSlots()
        {
            var comm = CommManager();
            ((Fake<IModbusCommunicationManager>)(object)comm).Returns["GetModbusAscii"] = null;
            using var manager = new ChargePointManager(_ => true, comm);
            var slots = new EtsChargePoint[5];
            // This slot is expected to fail as a charge point, which is reported as error key 2.
            slots[1] = Tcp(ChargePointType.mennekesAmedioProfessional_V_5_12, "127.0.0.1", port: 0);
            // Slot 4: the meter reuses the charge point's Modbus id, then the serial line gives no master.
            slots[3] = Serial(ChargePointType.ablEMH1_1W2201, 2);
            var meter = TcpMeter("127.0.0.9");
            meter.ConnectionType = EtsChargePoint.ModbusConnectionType.Rtu;
            meter.ModbusClientId = 2;
            slots[3].ExternalElectricMeter = meter;
            slots[4] = Tcp(ChargePointType.kebaKeContactP30CSeries_V3_10_16, "127.0.0.2");

            var error = Create(manager, slots);

            // Single is used because the test only requires that key 2 appear once with the
            // ChargePoint component, whatever other keys exist.
            Assert.Equal(Component.ChargePoint, error.SlotsWithConfigError.Single(e => e.Key == 2).Value);
            Assert.Equal(Component.ChargePoint, error.SlotsWithConfigError[4]);
            // Unlike a duplicate in the theory above, a slot whose creation threw is missing from
            // the collection altogether, not kept as a null entry.
            Assert.False(manager.ChargePointEntryCollection.ContainsKey(1));
            Assert.False(manager.ChargePointEntryCollection.ContainsKey(3));
            Assert.Null(manager.GetChargePointForCo(110).Item1);
            // CO 260 is the first CO of slot 4, so this checks that the slot after two failures
            // was still built and mapped.
            Assert.Equal(4u, manager.GetChargePointForCo(260).Item2);
            Assert.NotNull(manager.GetChargePointForCo(260).Item1);
        }
    }
}

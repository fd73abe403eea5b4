/*
 * Feeds EtsConfiguration.ReadConfig a dictionary of numbered ETS parameters and checks the decoded
 * common settings, load management and per-slot charge point and external meter blocks. Read
 * supplies the number and IP reader delegates. Each variant test copies the base parameter set,
 * changes one entry and reads again. Bit fields are built with the same most-significant-first
 * numbering the decoder uses, so its bit constants can be passed to Bit directly.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using EChargeIIApp;
using EChargeIIApp.ETSConfiguration;
using HardwareComponents.ChargePoints;
using static EChargeIIApp.ETSConfiguration.EtsConfiguration;

namespace EChargeIIApp.Tests
{
    public class EtsConfigurationTests
    {
        // Bit n of a bit field counts from the most significant bit; a field starting at s with
        // n bits sits at shift 32 - s - n.
        private static int Bit(int n) => 1 << (31 - n);
        /// <summary>
        /// Field(2, 8, 4) is 2 &lt;&lt; 20, the four bits after the first eight, and Bit(1) is 1
        /// &lt;&lt; 30.
        /// </summary>
        private static int Field(int value, int start, int bits) => value << (32 - start - bits);

        /// <summary>
        /// Keys are parameter numbers, and the slot blocks are 30 numbers apart: slot 1 reads its
        /// manufacturer from 27 and slot 2 from 57. In the common bit field, bit 2 enables load
        /// management, and the field at 20 holds 0 for dynamic and 1 for static mode, as the tests
        /// below use.
        /// </summary>
        private static Dictionary<uint, int> Parameters()
        {
            var p = new Dictionary<uint, int>
            {
                // common bit field: RTU termination, LM on, 3 phases, monitor object, DPT codes 2/1/1, dynamic
                [1] = Bit(1) | Bit(2) | Bit(3) | Bit(4) | Field(2, 8, 4) | Field(1, 12, 4) | Field(1, 16, 4) | Field(0, 20, 4),
                [2] = 2,
                [3] = 500, [4] = 100, [5] = 1000,
                [7] = 1, [8] = 60, [9] = 2, [10] = 120, [12] = 0, [13] = 0,
                [11] = -1, [20] = 25,
                [19] = 6,
                [15] = 35, [16] = 10, [17] = 2, [14] = 1, [6] = 2, [18] = 300,
                // slot 1: Keba P30 C (manufacturer 4, model 1), port 0 -> 502
                [27] = 4, [28] = 1, [31] = 0, [38] = 1, [39] = 6, [40] = 16, [41] = 60, [29] = 1000, [30] = 5,
                // external meter: used, big endian, three phases, energy as sum
                [26] = Bit(EEM_BITFIELD_BIT_USAGE) | Bit(EEM_BITFIELD_BIT_BYTEORDER_BIGENDIAN) | Bit(EEM_BITFIELD_BIT_THREE_PHASES)
                       | Bit(EEM_BITFIELD_BIT_USE_ENERGY) | Bit(EEM_BITFIELD_BIT_USE_ENERGY_SUM) | Bit(EEM_BITFIELD_BIT_POWER_INPUTREGISTER),
                [33] = Field(1, 16, 8) | Field(7, 24, 8),
                [34] = Field(12, 0, 8) | Field((int)Parity.Even, 8, 4) | Field(1, 12, 4) | 1502,
                [35] = Field(300, 0, 16) | 5,
                [36] = Field(0, 0, 4) | Field(2, 8, 4) | Field(2, 12, 4) | Field(1, 16, 4) | Field(4, 20, 4),
                [37] = Field(12, 0, 8) | Field(1, 8, 8) | Field(0, 16, 8),
                [43] = Field(100, 0, 16) | 102, [44] = Field(104, 0, 16) | 200, [47] = Field(0, 0, 16) | 400,
                // slot 2: ABL (manufacturer 2, model 1) without meter
                [57] = 2, [58] = 1, [61] = 0, [68] = 3, [69] = 8, [70] = 32, [56] = 0,
            };
            return p;
        }

        private static EtsConfiguration Read(Dictionary<uint, int> p)
        {
            var cfg = new EtsConfiguration();
            cfg.ReadConfig(n => p.TryGetValue(n, out var v) ? v : 0,
                           n => IPAddress.Parse(n == 11 ? "127.0.0.3" : "127.0.0." + n));
            return cfg;
        }

        [Fact]
        public void ReadConfig_DecodesCommonLoadManagementAndSlotBlocks()
        {
            var cfg = Read(Parameters());

            var common = cfg.EtsCommon;
            Assert.True(common.ActivateRtuTermination);
            Assert.Equal<(byte, byte, byte)>((2, 1, 1), (common.CurrentDptCode, common.PowerDptCode, common.EnergyDptCode));
            Assert.Equal((byte)2, common.CountOfChargePoints);
            // Thresholds come from parameters 3 to 5. With parameter 11 at -1, the temperature
            // comes from parameter 20 in tenths, so 25 gives 2.5 K.
            Assert.Equal((500, 100, 1000, 2.5f), (common.Thresholds.CurrentMilliAmpere, common.Thresholds.PowerWatt,
                                                  common.Thresholds.EnergyWattHour, common.Thresholds.TemperatureKelvin));
            // The sending codes 1, 2 and 0 read as OnChangeAndCyclic, Cyclic and OnChange, the
            // first with the interval of 60 from parameter 8.
            Assert.Equal(CoSendingType.OnChangeAndCyclic, common.SendingBehaviors.Type[SendingBehaviorType.CurrentPowerEnergy].SendingType);
            Assert.Equal(60u, common.SendingBehaviors.Type[SendingBehaviorType.CurrentPowerEnergy].Interval);
            Assert.Equal(CoSendingType.Cyclic, common.SendingBehaviors.Type[SendingBehaviorType.Temperature].SendingType);
            Assert.Equal(CoSendingType.OnChange, common.SendingBehaviors.Type[SendingBehaviorType.Error].SendingType);
            Assert.Equal(GridInterruptionType.Interrupt6A, common.GridInterruption);

            var lm = cfg.EtsLoadManagement;
            Assert.True(lm.IsEnabled);
            Assert.Equal(LoadManagementType.Dynamic, lm.LoadManagementMode);
            Assert.Equal<(byte, byte, byte)>((35, 10, 2), (lm.Nh1Fuse, lm.LoadReserve, lm.PrioritizedChargePoint));
            Assert.Equal(DlmConnectionPhase.Dlm3Phase, lm.ConnectionPhase);
            Assert.Equal(DlmMeterType.DlmMtCurrent, lm.MeterType);
            Assert.Equal((byte)2, lm.MeterTypeDptCode);
            Assert.Equal(300, lm.MeterHeartbeatInterval);
            Assert.True(lm.MeterMonitorObject);

            var cp1 = cfg.EtsChargePoints[0];
            Assert.Equal(ChargePointType.kebaKeContactP30CSeries_V3_10_16, cp1.ChargePointType);
            Assert.Equal(new IPEndPoint(IPAddress.Parse("127.0.0.1"), 502), cp1.ChargePointModbusIpEndPoint);
            Assert.Equal<(byte, byte, byte, byte, int, byte)>((1, 6, 16, 60, 1000, 5), (cp1.ModbusClientId, cp1.LoadCurrentMinAmpere, cp1.LoadCurrentMaxAmpere,
                                                    cp1.TemperatureWarning, cp1.ChargingCompletedThresholdMilliAmpere, cp1.ChargingCompletedTimeMinutes));
            // Slot 1's meter bit field at 26 sets usage, so the meter block is decoded, and its
            // unset flags come out false.
            var eem = cp1.ExternalElectricMeter.Value;
            Assert.True(eem.IsBigEndian && eem.IsThreePhasesConnection && eem.IsPowerInputRegister);
            Assert.False(eem.IsCurrentInputRegister || eem.HasErrorRegister || eem.IsEightDataBits);
            Assert.Equal(EtsChargePoint.EnergyConfigurationType.UseSum, eem.EnergyConfiguration);
            Assert.Equal(EtsChargePoint.ModbusConnectionType.Tcp, eem.ConnectionType);
            Assert.Equal((byte)7, eem.ModbusClientId);
            Assert.Equal(new IPEndPoint(IPAddress.Parse("127.0.0.3"), 1502), eem.ExternalElectricMeterModbusIpEndPoint);
            Assert.Equal((EtsChargePoint.BaudRatePDB.B9600, Parity.Even, (byte)1), (eem.SerialBaudRate, eem.SerialParity, eem.StopBits));
            // Parameter 35 packs the error register address in its upper 16 bits and the threshold
            // in its lower 16 bits, 300 and 5.
            Assert.Equal<(ushort, ushort)>((300, 5), (eem.RegAddrError, eem.ErrorThreshold));
            Assert.Equal(EtsChargePoint.CurrentPowerConfigType.CurrentAndPower, eem.CurrentPowerConfig);
            Assert.Equal((EtsChargePoint.DecoderType.Float, EtsChargePoint.RegisterWidthType.TwoRegisters_32Bits), (eem.DecoderCurrent, eem.RegWidthCurrent));
            Assert.Equal((EtsChargePoint.DecoderType.UInt, EtsChargePoint.RegisterWidthType.FourRegisters_64Bits), (eem.DecoderPower, eem.RegWidthPower));
            Assert.Equal((EtsChargePoint.ScalingType.Div100, EtsChargePoint.ScalingType.Mult10), (eem.ScalingCurrent, eem.ScalingPower));
            // Register parameters pack two addresses, upper half first. Parameter 43 gives L1 100
            // and L2 102, parameter 44 gives L3 104 and power L1 200, and the lower half of 47
            // gives the energy sum 400.
            Assert.Equal<(ushort, ushort, ushort, ushort, ushort)>((100, 102, 104, 200, 400), (eem.RegAddrCurrentL1, eem.RegAddrCurrentL2, eem.RegAddrCurrentL3, eem.RegAddrPowerL1, eem.RegAddrEnergySum));

            var cp2 = cfg.EtsChargePoints[1];
            Assert.Equal(ChargePointType.ablEMH1_1W2201, cp2.ChargePointType);
            Assert.Equal(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 502), cp2.ChargePointModbusIpEndPoint);
            Assert.Equal<(byte, byte, byte)>((3, 8, 32), (cp2.ModbusClientId, cp2.LoadCurrentMinAmpere, cp2.LoadCurrentMaxAmpere));
            // Slot 2 leaves parameter 56 at 0, so no external meter is decoded.
            Assert.Null(cp2.ExternalElectricMeter);

            // Slot 3 is beyond the configured count and keeps its defaults.
            Assert.Equal(ChargePointType.Unknown, cfg.EtsChargePoints[2].ChargePointType);
            Assert.Null(cfg.EtsChargePoints[2].ChargePointModbusIpEndPoint);
            // The slot array has five entries although only two are configured.
            Assert.Equal(5, cfg.EtsChargePoints.Length);
        }

        /// <summary>
        /// The slot count from parameter 2 is capped at 5, and 0 stays 0.
        /// </summary>
        [Theory]
        [InlineData(7, 5)]
        [InlineData(0, 0)]
        public void ReadConfig_LimitsTheSlotCount(int configured, int expected)
        {
            var p = Parameters();
            p[2] = configured;
            Assert.Equal(expected, (int)Read(p).EtsCommon.CountOfChargePoints);
        }

        /// <summary>
        /// A value of parameter 11 other than -1 wins as whole kelvins. At -1, parameter 20 gives
        /// tenths, so 2931 becomes 293.1 K.
        /// </summary>
        [Theory]
        [InlineData(-1, 2931, 293.1f)]
        [InlineData(3, 2931, 3f)]
        public void ReadConfig_TemperatureThresholdFromNewOrOldLayout(int deprecated, int tenths, float expected)
        {
            var p = Parameters();
            p[11] = deprecated;
            p[20] = tenths;
            Assert.Equal(expected, Read(p).EtsCommon.Thresholds.TemperatureKelvin, 3);
        }

        /// <summary>
        /// Only 6 selects the 6 A interruption, while 0 and the unlisted 10 both give 0 A.
        /// </summary>
        [Theory]
        [InlineData(0, GridInterruptionType.Interrupt0A)]
        [InlineData(6, GridInterruptionType.Interrupt6A)]
        [InlineData(10, GridInterruptionType.Interrupt0A)]
        public void ReadConfig_GridInterruptionCurrent(int value, GridInterruptionType expected)
        {
            var p = Parameters();
            p[19] = value;
            Assert.Equal(expected, Read(p).EtsCommon.GridInterruption);
        }

        [Fact]
        public void ReadConfig_StaticModeSkipsTheMeterSettings_DisabledSkipsAll()
        {
            var p = Parameters();
            // Setting the mode field to 1 selects static mode. That mode still reads the fuse but
            // leaves the heartbeat at 0 and the monitor flag false, even though its bit is set.
            p[1] |= Field(1, 20, 4);
            var lm = Read(p).EtsLoadManagement;
            Assert.Equal(LoadManagementType.Static, lm.LoadManagementMode);
            Assert.Equal((byte)35, lm.Nh1Fuse);
            Assert.Equal(0, lm.MeterHeartbeatInterval);
            Assert.False(lm.MeterMonitorObject);

            // Clearing bit 2 disables load management, and then even the fuse stays 0.
            p[1] &= ~Bit(2);
            lm = Read(p).EtsLoadManagement;
            Assert.False(lm.IsEnabled);
            Assert.Equal((byte)0, lm.Nh1Fuse);
        }
    }
}

/*
 * Checks the converter factories that pick a KNX representation by DPT code. Each Build call turns
 * a code into a converter, and the tests compare the KNX value produced for fixed amounts or, for
 * meters, the current read back from a KNX value. Codes outside each factory's range throw already
 * when building.
 */
using System;
using EChargeIIApp.Converters;
using UnitValues;
using static EChargeIIApp.ETSConfiguration.EtsConfiguration;

namespace EChargeIIApp.Tests
{
    public class ConverterFactoryTests
    {
        /// <summary>
        /// Code 0 gives amperes, code 1 gives milliamperes as a ushort and code 2 gives
        /// milliamperes as a double. 70 A is 70000 mA, beyond the ushort maximum of 65535, so it
        /// gives null.
        /// </summary>
        [Theory]
        [InlineData(0, 16.0, 16.0)]
        [InlineData(1, 16.0, (ushort)16000)]
        [InlineData(1, 70.0, null)]
        [InlineData(2, 16.0, 16000.0)]
        public void CurrentToKnx_PerDptCode(byte code, double ampere, object expected)
        {
            Assert.Equal(expected, CurrentToKnxConverterFactory.Build(code).ToKnxValue(new CurrentValue(ampere, CurrentUnit.Ampere)));
        }

        /// <summary>
        /// Power code 0 sends watts and code 1 sends kilowatts. Energy code 1 sends watt-hours and
        /// code 0 sends an integer, so 2500 Wh gives 2.
        /// </summary>
        [Theory]
        [InlineData(0, 1500.0)]
        [InlineData(1, 1.5)]
        public void PowerToKnx_PerDptCode(byte code, double expected)
        {
            Assert.Equal(expected, PowerToKnxConverterFactory.Build(code).ToKnxValue(new PowerValue(1500, PowerUnit.Watt)), 6);
        }

        [Theory]
        [InlineData(0, 2)]
        [InlineData(1, 2500)]
        public void EnergyToKnx_PerDptCode(byte code, int expected)
        {
            Assert.Equal(expected, EnergyToKnxConverterFactory.Build(code).ToKnxValue(new EnergyValue(2500, EnergyUnit.WattHour)));
        }

        [Fact]
        public void UnknownDptCodes_Throw()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => CurrentToKnxConverterFactory.Build(3));
            Assert.Throws<ArgumentOutOfRangeException>(() => PowerToKnxConverterFactory.Build(2));
            Assert.Throws<ArgumentOutOfRangeException>(() => EnergyToKnxConverterFactory.Build(2));
            Assert.Throws<ArgumentOutOfRangeException>(() => CurrentPowerConverterFactory.Build(DlmMeterType.DlmMtCurrent, 3));
            Assert.Throws<ArgumentOutOfRangeException>(() => CurrentPowerConverterFactory.Build(DlmMeterType.DlmMtPower, 2));
        }

        /// <summary>
        /// Current meters read codes 0 and 1 as amperes and code 2 as milliamperes. Power meters
        /// read kilowatts or watts, and 3680 W come back as 16000 mA, a ratio of 230 W per ampere.
        /// </summary>
        [Theory]
        [InlineData(DlmMeterType.DlmMtCurrent, 0, 16.0, 16.0)]
        [InlineData(DlmMeterType.DlmMtCurrent, 1, 16.0, 16.0)]
        [InlineData(DlmMeterType.DlmMtCurrent, 2, 16.0, 16000.0)]
        [InlineData(DlmMeterType.DlmMtPower, 0, 3.68, 16000.0)]
        [InlineData(DlmMeterType.DlmMtPower, 1, 3680.0, 16000.0)]
        public void MeterValuesFromKnx_AreReadInTheUnitOfTheirDpt(DlmMeterType type, byte code, double knxValue, double expectedMilliAmpere)
        {
            Assert.Equal(expectedMilliAmpere, CurrentPowerConverterFactory.Build(type, code).FromKnxValue(knxValue).AsMilliAmpere, 3);
        }
    }
}

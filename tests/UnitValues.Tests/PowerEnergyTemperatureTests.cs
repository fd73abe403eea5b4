/*
 * xUnit tests for PowerValue, EnergyValue and TemperatureValue covering unit conversion, equality
 * within a small tolerance, the unit chosen for sums and differences, ordering across units, and
 * how operators treat null. Each theory builds values from its inline data and checks properties,
 * Equals, operators or ToString against the expected result.
 */
using UnitValues;

namespace UnitValues.Tests
{
    public class PowerEnergyTemperatureTests
    {
        [Theory]
        [InlineData(1500.0, PowerUnit.Watt, 1.5, 1500.0)]
        [InlineData(2.5, PowerUnit.KiloWatt, 2.5, 2500.0)]
        public void PowerConvertsBetweenWattAndKiloWatt(double value, PowerUnit unit, double kw, double w)
        {
            var p = new PowerValue(value, unit);
            // The third argument makes xUnit compare after rounding to 9 decimal places, so small
            // floating-point error in the conversion does not fail the test; for example, 1500 W
            // must read as 1.5 kW.
            Assert.Equal(kw, p.AsKiloWatt, 9);
            Assert.Equal(w, p.AsWatt, 9);
        }

        [Theory]
        [InlineData(2500.0, EnergyUnit.WattHour, 2.5, 2500.0)]
        [InlineData(0.75, EnergyUnit.KiloWattHour, 0.75, 750.0)]
        public void EnergyConvertsBetweenWattHourAndKiloWattHour(double value, EnergyUnit unit, double kwh, double wh)
        {
            var e = new EnergyValue(value, unit);
            Assert.Equal(kwh, e.AsKiloWattHour, 9);
            Assert.Equal(wh, e.AsWattHour, 9);
        }

        [Theory]
        [InlineData(1000.0, PowerUnit.Watt, 1.0, PowerUnit.KiloWatt, true)]
        [InlineData(1.0, PowerUnit.KiloWatt, 1000.0, PowerUnit.Watt, true)]
        [InlineData(1000.0, PowerUnit.Watt, 1000.009, PowerUnit.Watt, true)]
        [InlineData(1000.0, PowerUnit.Watt, 1000.02, PowerUnit.Watt, false)]
        [InlineData(1.0, PowerUnit.KiloWatt, 1.00002, PowerUnit.KiloWatt, false)]
        [InlineData(double.NaN, PowerUnit.Watt, double.NaN, PowerUnit.Watt, true)]
        [InlineData(double.NaN, PowerUnit.Watt, 0.0, PowerUnit.Watt, false)]
        public void PowerEqualityUsesTolerance(double v1, PowerUnit u1, double v2, PowerUnit u2, bool equal)
        {
            // The energy check that follows casts each PowerUnit through int, so it relies on
            // EnergyUnit's members having the same numeric values, with Watt lining up with
            // WattHour and KiloWatt with KiloWattHour.
            Assert.Equal(equal, new PowerValue(v1, u1).Equals(new PowerValue(v2, u2)));
            // same numbers as energy
            Assert.Equal(equal, new EnergyValue(v1, (EnergyUnit)(int)u1).Equals(new EnergyValue(v2, (EnergyUnit)(int)u2)));
        }

        [Theory]
        // a shared unit is kept, mixed units give the kilo unit
        [InlineData(700.0, PowerUnit.Watt, 500.0, PowerUnit.Watt, "1200 W", "200 W")]
        [InlineData(2.0, PowerUnit.KiloWatt, 1000.0, PowerUnit.Watt, "3 kW", "1 kW")]
        [InlineData(3000.0, PowerUnit.Watt, 1.0, PowerUnit.KiloWatt, "4 kW", "2 kW")]
        public void PowerAddAndSubtractChooseResultUnit(double v1, PowerUnit u1, double v2, PowerUnit u2, string sum, string difference)
        {
            var a = new PowerValue(v1, u1);
            var b = new PowerValue(v2, u2);
            Assert.Equal(sum, (a + b).ToString());
            Assert.Equal(difference, (a - b).ToString());
        }

        [Theory]
        [InlineData(700.0, EnergyUnit.WattHour, 500.0, EnergyUnit.WattHour, "1200 Wh", "200 Wh")]
        [InlineData(2.0, EnergyUnit.KiloWattHour, 1000.0, EnergyUnit.WattHour, "3 kWh", "1 kWh")]
        public void EnergyAddAndSubtractChooseResultUnit(double v1, EnergyUnit u1, double v2, EnergyUnit u2, string sum, string difference)
        {
            var a = new EnergyValue(v1, u1);
            var b = new EnergyValue(v2, u2);
            Assert.Equal(sum, (a + b).ToString());
            Assert.Equal(difference, (a - b).ToString());
        }

        [Theory]
        [InlineData(999.0, 1.0, -1)]
        [InlineData(1000.0, 1.0, 0)]
        [InlineData(1001.0, 1.0, 1)]
        public void PowerAndEnergyCompareAcrossUnits(double watt, double kiloWatt, int sign)
        {
            var p1 = new PowerValue(watt, PowerUnit.Watt);
            var p2 = new PowerValue(kiloWatt, PowerUnit.KiloWatt);
            // The sign parameter encodes the expected order of watt against kiloWatt. In the 1000
            // W against 1 kW row, sign is 0, so only the <= and >= checks expect true.
            Assert.Equal(sign < 0, p1 < p2);
            Assert.Equal(sign <= 0, p1 <= p2);
            Assert.Equal(sign > 0, p1 > p2);
            Assert.Equal(sign >= 0, p1 >= p2);
            // Swapping the operands checks that the comparison gives the mirrored result.
            Assert.Equal(sign > 0, p2 < p1);

            var e1 = new EnergyValue(watt, EnergyUnit.WattHour);
            var e2 = new EnergyValue(kiloWatt, EnergyUnit.KiloWattHour);
            Assert.Equal(sign < 0, e1 < e2);
            Assert.Equal(sign <= 0, e1 <= e2);
            Assert.Equal(sign > 0, e1 > e2);
            Assert.Equal(sign >= 0, e1 >= e2);
        }

        [Fact]
        public void NullOperandsGiveNullOrFalse()
        {
            var p = new PowerValue(1, PowerUnit.Watt);
            // Addition or subtraction with a null operand on either side is expected to give null
            // rather than throw.
            Assert.Null(p + null);
            Assert.Null(null - p);
            // With a null left operand, every comparison here expects false, while a non-null left
            // operand compared with null counts as greater.
            Assert.False((PowerValue)null <= p);
            Assert.False(p <= (PowerValue)null);
            Assert.True(p >= (PowerValue)null);
            var e = new EnergyValue(1, EnergyUnit.WattHour);
            Assert.Null(e + null);
            Assert.False((EnergyValue)null > e);
            Assert.True(e > (EnergyValue)null);
        }

        [Fact]
        public void TemperatureArithmeticAndComparison()
        {
            var t20 = new TemperatureValue(20, TemperatureUnit.DegCelsius);
            var t25 = new TemperatureValue(25, TemperatureUnit.DegCelsius);
            // Adding two Celsius values adds the raw degrees, so 20 + 25 gives 45.
            Assert.Equal(45.0, (t20 + t25).AsDegCelsius);
            Assert.Equal(-5.0, (t20 - t25).AsDegCelsius);
            // Subtracting a plain number takes that many degrees Celsius off, so 20 - 2.5 gives
            // 17.5.
            Assert.Equal(15.0, (t20 - 5).AsDegCelsius);
            Assert.Equal(17.5, (t20 - 2.5).AsDegCelsius);
            Assert.Null(t20 + null);
            Assert.True(t20 < t25);
            Assert.True(t25 >= t20);
            Assert.False(t20 > t25);
            Assert.True(t20 <= new TemperatureValue(20, TemperatureUnit.DegCelsius));
            // The same tolerance applies here: a gap of 0.000009 degrees is equal, but 0.00002 is
            // not.
            Assert.True(t20.Equals(new TemperatureValue(20.000009, TemperatureUnit.DegCelsius)));
            Assert.False(t20.Equals(new TemperatureValue(20.00002, TemperatureUnit.DegCelsius)));
        }
    }
}

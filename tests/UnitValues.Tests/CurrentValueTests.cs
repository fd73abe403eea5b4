/*
 * Tests the CurrentValue and PowerValue unit types. Covered are conversion between A and mA,
 * rounding, conversion between current and power at 230 V, and equality within a tolerance. Also
 * covered are exact ordering, the handling of null and NaN, and the result unit of arithmetic.
 */
using System;
using UnitValues;

namespace UnitValues.Tests
{
    public class CurrentValueTests
    {
        private static CurrentValue A(double v) => new CurrentValue(v, CurrentUnit.Ampere);
        private static CurrentValue MA(double v) => new CurrentValue(v, CurrentUnit.MilliAmpere);

        [Theory]
        [InlineData(1.5, CurrentUnit.Ampere, 1.5, 1500.0, 2.0, 1500.0)]
        [InlineData(2500.0, CurrentUnit.MilliAmpere, 2.5, 2500.0, 3.0, 2500.0)]
        [InlineData(2.5, CurrentUnit.MilliAmpere, 0.0025, 2.5, 0.0, 3.0)]
        [InlineData(-2.5, CurrentUnit.MilliAmpere, -0.0025, -2.5, 0.0, -3.0)]
        [InlineData(-1.5, CurrentUnit.Ampere, -1.5, -1500.0, -2.0, -1500.0)]
        public void ConvertsBetweenAmpereAndMilliAmpere(double value, CurrentUnit unit,
            double ampere, double milliAmpere, double roundedAmpere, double roundedMilliAmpere)
        {
            var cv = new CurrentValue(value, unit);
            Assert.Equal(ampere, cv.AsAmpere, 9);
            Assert.Equal(milliAmpere, cv.AsMilliAmpere, 9);
            Assert.Equal(roundedAmpere, cv.AsRoundedAmpere);
            Assert.Equal(roundedMilliAmpere, cv.AsRoundedMilliAmpere);
        }

        [Theory]
        [InlineData(16.0, CurrentUnit.Ampere, 3680.0)]
        [InlineData(500.0, CurrentUnit.MilliAmpere, 115.0)]
        [InlineData(0.0, CurrentUnit.Ampere, 0.0)]
        public void SinglePhaseCurrentGivesPowerAt230Volt(double value, CurrentUnit unit, double watt)
        {
            var power = new PowerValue(new CurrentValue(value, unit));
            Assert.Equal(watt, power.AsWatt, 9);
            // and back again
            Assert.Equal(new CurrentValue(value, unit), new CurrentValue(power));
        }

        [Theory]
        [InlineData(4600.0, PowerUnit.Watt, 20.0)]
        [InlineData(3.68, PowerUnit.KiloWatt, 16.0)]
        [InlineData(11.04, PowerUnit.KiloWatt, 48.0)]
        public void SinglePhasePowerGivesCurrentAt230Volt(double value, PowerUnit unit, double ampere)
        {
            Assert.Equal(ampere, new CurrentValue(new PowerValue(value, unit)).AsAmpere, 9);
        }

        [Theory]
        [InlineData(1.0, CurrentUnit.Ampere, 1000.0, CurrentUnit.MilliAmpere, true)]
        [InlineData(1000.0, CurrentUnit.MilliAmpere, 1.0, CurrentUnit.Ampere, true)]
        [InlineData(1.0, CurrentUnit.Ampere, 1.000009, CurrentUnit.Ampere, true)]
        [InlineData(1.0, CurrentUnit.Ampere, 1.00002, CurrentUnit.Ampere, false)]
        [InlineData(1000.0, CurrentUnit.MilliAmpere, 1000.009, CurrentUnit.MilliAmpere, true)]
        [InlineData(1000.0, CurrentUnit.MilliAmpere, 1000.02, CurrentUnit.MilliAmpere, false)]
        [InlineData(1.0, CurrentUnit.Ampere, 1000.02, CurrentUnit.MilliAmpere, false)]
        [InlineData(double.NaN, CurrentUnit.Ampere, double.NaN, CurrentUnit.MilliAmpere, true)]
        [InlineData(double.NaN, CurrentUnit.Ampere, 0.0, CurrentUnit.Ampere, false)]
        [InlineData(0.0, CurrentUnit.Ampere, double.NaN, CurrentUnit.Ampere, false)]
        public void EqualityUsesTolerance(double v1, CurrentUnit u1, double v2, CurrentUnit u2, bool equal)
        {
            var a = new CurrentValue(v1, u1);
            var b = new CurrentValue(v2, u2);
            Assert.Equal(equal, a == b);
            Assert.Equal(!equal, a != b);
            Assert.Equal(equal, a.Equals(b));
        }

        [Fact]
        public void EqualityHandlesNull()
        {
            CurrentValue none = null;
            Assert.True(none == null);
            // Comparing with null in either order gives false rather than throwing.
            Assert.False(A(1) == null);
            Assert.False(null == A(1));
            Assert.False(A(1).Equals(null));
            Assert.False(A(1).Equals(1.0));
        }

        [Theory]
        [InlineData(1.0, CurrentUnit.Ampere, 2000.0, CurrentUnit.MilliAmpere, -1)]
        [InlineData(2000.0, CurrentUnit.MilliAmpere, 1.0, CurrentUnit.Ampere, 1)]
        [InlineData(1.0, CurrentUnit.Ampere, 1000.0, CurrentUnit.MilliAmpere, 0)]
        // compared exactly, without the equality tolerance
        [InlineData(1.000005, CurrentUnit.Ampere, 1.00001, CurrentUnit.Ampere, -1)]
        public void ComparisonOperatorsAreExact(double v1, CurrentUnit u1, double v2, CurrentUnit u2, int sign)
        {
            var a = new CurrentValue(v1, u1);
            var b = new CurrentValue(v2, u2);
            Assert.Equal(sign < 0, a < b);
            Assert.Equal(sign <= 0, a <= b);
            Assert.Equal(sign > 0, a > b);
            Assert.Equal(sign >= 0, a >= b);
            Assert.Equal(sign, Math.Sign(a.CompareTo(b)));
        }

        [Fact]
        public void ComparisonWithNullAndNaN()
        {
            CurrentValue none = null;
            // A null operand makes every ordering operator false, except that a value is > and >=
            // null.
            Assert.False(none < A(1));
            Assert.False(none >= A(1));
            Assert.False(A(1) <= none);
            Assert.False(A(1) < none);
            Assert.True(A(1) >= none);
            Assert.True(A(1) > none);
            // NaN orders below any number.
            Assert.True(CurrentValue.CurrentNaN <= A(-1000));
            Assert.Equal(1, A(1).CompareTo(null));
            Assert.Throws<ArgumentException>(() => A(1).CompareTo("1 A"));
        }

        [Fact]
        public void MinAndMaxPickValueAndTolerateNull()
        {
            // Min and Max return one of their arguments unchanged rather than a new value, and
            // they compare across units.
            Assert.Same(CurrentValue.CurrentZero, CurrentValue.Min(CurrentValue.CurrentZero, MA(5)));
            var big = A(2);
            Assert.Same(big, CurrentValue.Max(MA(1999), big));
            Assert.Same(big, CurrentValue.Max(big, null));
            Assert.Same(big, CurrentValue.Max(null, big));
            Assert.Same(big, CurrentValue.Min(null, big));
            Assert.Null(CurrentValue.Min(big, null));
        }

        [Theory]
        // both mA keeps mA, any mix gives A
        [InlineData(700.0, CurrentUnit.MilliAmpere, 500.0, CurrentUnit.MilliAmpere, "1200 mA", "200 mA")]
        [InlineData(1000.0, CurrentUnit.MilliAmpere, 1.0, CurrentUnit.Ampere, "2 A", "0 A")]
        [InlineData(3.0, CurrentUnit.Ampere, 1000.0, CurrentUnit.MilliAmpere, "4 A", "2 A")]
        [InlineData(3.0, CurrentUnit.Ampere, 1.0, CurrentUnit.Ampere, "4 A", "2 A")]
        public void AddAndSubtractChooseResultUnit(double v1, CurrentUnit u1, double v2, CurrentUnit u2, string sum, string difference)
        {
            var a = new CurrentValue(v1, u1);
            var b = new CurrentValue(v2, u2);
            Assert.Equal(sum, (a + b).ToString());
            Assert.Equal(difference, (a - b).ToString());
        }

        [Fact]
        public void ScalingAndDivision()
        {
            Assert.Equal("600 mA", (MA(300) * 2).ToString());
            Assert.Equal("3 A", (A(6) / 2).ToString());
            // Dividing by zero gives positive infinity instead of throwing.
            Assert.True(double.IsPositiveInfinity((A(1) / 0.0).AsAmpere));
            // Dividing two currents gives a plain ratio whatever their units: 500 mA / 2 A = 0.25.
            Assert.Equal(0.25, MA(500) / A(2), 9);
            Assert.Equal(0.5, MA(500) / MA(1000), 9);
            // With a null operand, division gives NaN while +, − and * give null.
            Assert.True(double.IsNaN(A(1) / (CurrentValue)null));
            Assert.Null(A(1) + null);
            Assert.Null((CurrentValue)null - A(1));
            Assert.Null((CurrentValue)null * 2);
        }

        [Theory]
        [InlineData(1.27, CurrentUnit.Ampere, 1.2)]
        [InlineData(-1.27, CurrentUnit.Ampere, -1.3)]
        [InlineData(1270.0, CurrentUnit.MilliAmpere, 1.2)]
        [InlineData(99.0, CurrentUnit.MilliAmpere, 0.0)]
        public void Round100mADownFloors(double value, CurrentUnit unit, double ampere)
        {
            Assert.Equal(ampere, new CurrentValue(value, unit).Round100mADown().AsAmpere, 9);
        }

        [Theory]
        [InlineData(0.0, true)]
        [InlineData(-0.0, true)]
        [InlineData(1e-12, false)]
        [InlineData(double.NaN, false)]
        public void IsZeroOnlyForSignedZeros(double value, bool isZero)
        {
            Assert.Equal(isZero, A(value).IsZero);
            Assert.Equal(isZero, new PowerValue(value, PowerUnit.KiloWatt).IsZero);
        }
    }
}

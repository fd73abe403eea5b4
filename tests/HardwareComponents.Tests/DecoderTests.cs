/*
 * Checks the register decoders that turn raw 16-bit Modbus registers into meter values. A helper
 * maps a type name to a decoder built with a given word order and scaling factor. Each test passes
 * a register array through ParseValue and compares the resulting double to six decimal places. The
 * cases cover word order for both endianness settings, scaling, unusable factors and malformed
 * register input.
 */
using System;
using HardwareComponents.Decoders;
using HardwareComponentsShared.Interfaces.Decoders;
using Endianness = HardwareComponents.Decoders.ElectricMeterValueDecoder.Endianness;

namespace HardwareComponentsTests
{
    public class DecoderTests
    {
        /// <summary>
        /// Any name not matched above, such as "Iskra", falls through to IskraDecoder, which takes
        /// no endianness, so the order argument plays no part for it.
        /// </summary>
        private static IElectricMeterValueDecoder Create(string kind, Endianness order, double factor = 1) => kind switch
        {
            "Int16" => new Int16Decoder(1, kind, order, factor),
            "Int32" => new Int32Decoder(1, kind, order, factor),
            "Int64" => new Int64Decoder(1, kind, order, factor),
            "UInt16" => new UInt16Decoder(1, kind, order, factor),
            "UInt32" => new UInt32Decoder(1, kind, order, factor),
            "UInt64" => new UInt64Decoder(1, kind, order, factor),
            "Half" => new Ieee754HalfFloatDecoder(1, kind, order, factor),
            "Single" => new Ieee754SingleDecoder(1, kind, order, factor),
            "Double" => new Ieee754DoubleDecoder(1, kind, order, factor),
            _ => new IskraDecoder(1, kind, factor),
        };

        /// <summary>
        /// With LittleEndian the first register is the high word. Int32 {0xFFFF, 0xFFFE} joins to
        /// 0xFFFFFFFE, which is -2. Half 0xC100 has sign 1, exponent 16-15=1 and fraction 0.25,
        /// giving -1.25*2 = -2.5.
        /// </summary>
        [Theory]
        [InlineData("Int16", new ushort[] { 0xFFFF }, -1)]
        [InlineData("Int32", new ushort[] { 0x1234, 0x5678 }, 0x12345678)]
        [InlineData("Int32", new ushort[] { 0xFFFF, 0xFFFE }, -2)]
        [InlineData("Int64", new ushort[] { 0xFFFF, 0xFFFF, 0xFFFF, 0xFFFD }, -3)]
        [InlineData("UInt16", new ushort[] { 0xFFFF }, 65535)]
        [InlineData("UInt32", new ushort[] { 0x0001, 0x0002 }, 65538)]
        [InlineData("UInt64", new ushort[] { 0, 0, 1, 0 }, 65536)]
        [InlineData("Half", new ushort[] { 0x3C00 }, 1.0)]
        [InlineData("Half", new ushort[] { 0xC100 }, -2.5)]
        [InlineData("Single", new ushort[] { 0x4148, 0x0000 }, 12.5)]
        [InlineData("Double", new ushort[] { 0x4029, 0, 0, 0 }, 12.5)]
        [InlineData("Iskra", new ushort[] { 0xFE01, 0x86A0 }, 1000)]
        [InlineData("Iskra", new ushort[] { 0x0200, 0x0007 }, 700)]
        public void DecodesFirstRegisterAsMostSignificantWord(string kind, ushort[] registers, double expected)
        {
            Assert.Equal(expected, Create(kind, Endianness.LittleEndian).ParseValue(registers), 6);
        }

        /// <summary>
        /// BigEndian reads the words last to first: UInt64 {0,1,0,0} becomes 0x0000000000010000 =
        /// 65536, the same value that {0,0,1,0} gives in the little-endian theory.
        /// </summary>
        [Theory]
        [InlineData("UInt32", new ushort[] { 0x0002, 0x0001 }, 65538)]
        [InlineData("Int32", new ushort[] { 0x5678, 0x1234 }, 0x12345678)]
        [InlineData("Single", new ushort[] { 0x0000, 0x4148 }, 12.5)]
        [InlineData("UInt64", new ushort[] { 0, 1, 0, 0 }, 65536)]
        public void BigEndianReversesTheWordOrder(string kind, ushort[] registers, double expected)
        {
            // The copy lets the test prove that ParseValue reorders the words without rewriting
            // the caller's array.
            var original = (ushort[])registers.Clone();
            Assert.Equal(expected, Create(kind, Endianness.BigEndian).ParseValue(registers), 6);
            Assert.Equal(original, registers);
        }

        [Fact]
        public void ScalingFactorMultipliesTheDecodedValue()
        {
            // 2305 * 0.1 = 230.5; the comparison allows six decimal places because 0.1 has no
            // exact binary form.
            Assert.Equal(230.5, Create("Int16", Endianness.LittleEndian, 0.1).ParseValue(new ushort[] { 2305 }), 6);
        }

        [Theory]
        [InlineData(0.0)]
        [InlineData(double.NaN)]
        [InlineData(double.PositiveInfinity)]
        [InlineData(double.NegativeInfinity)]
        public void UnusableScalingFactorIsRejected(double factor)
        {
            // Zero, NaN and both infinities fail in the constructor, before any register is
            // parsed.
            Assert.Throws<ArgumentOutOfRangeException>(() => Create("UInt16", Endianness.LittleEndian, factor));
        }

        [Fact]
        public void WrongRegisterCountIsRejected()
        {
            var decoder = Create("Int32", Endianness.LittleEndian);
            // Int32 needs exactly two registers, so a single one is refused, and null raises its
            // own exception type.
            Assert.Throws<ArgumentException>(() => decoder.ParseValue(new ushort[] { 1 }));
            Assert.Throws<ArgumentNullException>(() => decoder.ParseValue(null));
            // The constructor itself throws NotSupportedException for IskraT5DecoderEngine
            // combined with these arguments.
            Assert.Throws<NotSupportedException>(() => new ElectricMeterValueDecoder(1, "x", new IskraT5DecoderEngine(), Endianness.LittleEndian, 1, 1));
        }
    }
}

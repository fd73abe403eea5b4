/*
 * Decodes IEEE 754 half, single and double values from one, two or four registers, and defines
 * three decoders that bind this engine to those sizes.
 */
using System;
using System.Collections.Generic;
using HardwareComponents.Decoders.Helper;
using HardwareComponents.Interfaces.Decoders;

namespace HardwareComponents.Decoders
{
    /// <inheritdoc />
    public sealed class FloatingPointDecoderEngine : IValueDecoderEngine
    {
        /// <inheritdoc />
        public double Decode(ushort[] registerValues)
        {
            var byteValues = ToByteArray(registerValues);

            // The byte count, twice the register count, selects the format; BitConverter reads in
            // host byte order, which ToByteArray's layout matches on a little-endian host.
            switch (byteValues.Length)
            {
                case 2: // half-length
                    return HalfFloat.HalfToSingle(byteValues, 0);
                case 4:
                    return BitConverter.ToSingle(byteValues, 0);
                case 8:
                    return BitConverter.ToDouble(byteValues, 0);

                default:
                    throw new InvalidOperationException($"Register size {registerValues.Length} not supported");
            }
        }

        /// <summary>
        /// Reverses register order and writes each register's low byte first, so register 0 ends up
        /// as the most significant word. Example: {0x3F80, 0x0000} becomes bytes 00 00 80 3F, which
        /// ToSingle reads as 1.0 on a little-endian host.
        /// </summary>
        private static byte[] ToByteArray(IList<ushort> input)
        {
            var count = input.Count;
            var byteCount = input.Count * 2;

            var retVal = new byte[byteCount];

            for (var i = 0; i < count; i++)
            {
                var sourceIndex = count - 1 - i;

                retVal[i * 2 + 1] = (byte) ((input[sourceIndex] & 0xFF00) >> 8);
                retVal[i * 2 + 0] = (byte) (input[sourceIndex] & 0xFF);
            }

            return retVal;
        }

        /// <inheritdoc />
        public List<int> SupportedRegisterSizes { get; } = new List<int> {1 /* 16-Bit */, 2 /* 32-Bit */, 4/* 64-Bit */};
    }

    /// <summary>
    /// One register selects the half-precision path, while the two subclasses below pass 2 and 4
    /// for single and double precision.
    /// </summary>
    public sealed class Ieee754HalfFloatDecoder : ElectricMeterValueDecoder
    {
        public Ieee754HalfFloatDecoder(uint slot, string description, Endianness endianness, double scalingFactor)
            : base(slot, description, new FloatingPointDecoderEngine(), endianness, scalingFactor, 1)
        {}
    }

    public sealed class Ieee754SingleDecoder : ElectricMeterValueDecoder
    {
        public Ieee754SingleDecoder(uint slot, string description, Endianness endianness, double scalingFactor)
            : base(slot, description, new FloatingPointDecoderEngine(), endianness, scalingFactor, 2)
        {}
    }
    
    public sealed class Ieee754DoubleDecoder : ElectricMeterValueDecoder
    {
        public Ieee754DoubleDecoder(uint slot, string description, Endianness endianness, double scalingFactor)
            : base(slot, description, new FloatingPointDecoderEngine(), endianness, scalingFactor, 4)
        {}
    }
}

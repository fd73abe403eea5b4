/*
 * Decodes signed two's-complement integers of 16, 32 or 64 bits from one, two or four registers,
 * and defines subclasses that fix each size.
 */
using System;
using System.Collections.Generic;
using HardwareComponents.Interfaces.Decoders;

namespace HardwareComponents.Decoders
{
    /// <inheritdoc />
    public sealed class IntDecoderEngine : IValueDecoderEngine
    {
        /// <inheritdoc />
        public double Decode(ushort[] registerValues)
        {
            var byteValues = ToByteArray(registerValues);

            // The byte count picks the integer width; any other count throws, though the base
            // constructor already rejects sizes outside SupportedRegisterSizes.
            switch (byteValues.Length)
            {
                case 2:
                    // A single register is read as signed, so {0xFFFF} decodes to −1, not 65535.
                    return BitConverter.ToInt16(byteValues, 0);
                case 4:
                    return BitConverter.ToInt32(byteValues, 0);
                case 8:
                    return BitConverter.ToInt64(byteValues, 0);

                default:
                    throw new InvalidOperationException($"Register size {registerValues.Length} not supported");
            }
        }

        /// <summary>
        /// Uses the same layout as the floating-point engine: register 0 becomes the most
        /// significant word, low byte first. Example: {0xFFFF, 0xFFFE} gives FE FF FF FF, which
        /// ToInt32 reads as −2 on a little-endian host.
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
    /// Each subclass passes the register count its width needs, 1, 2 or 4, to the base constructor.
    /// </summary>
    public sealed class Int16Decoder : ElectricMeterValueDecoder
    {
        public Int16Decoder(uint slot, string description, Endianness endianness, double scalingFactor)
            : base(slot, description, new IntDecoderEngine(), endianness, scalingFactor, 1)
        {}
    }

    public sealed class Int32Decoder : ElectricMeterValueDecoder
    {
        public Int32Decoder(uint slot, string description, Endianness endianness, double scalingFactor)
            : base(slot, description, new IntDecoderEngine(), endianness, scalingFactor, 2)
        {}
    }
    
    public sealed class Int64Decoder : ElectricMeterValueDecoder
    {
        public Int64Decoder(uint slot, string description, Endianness endianness, double scalingFactor)
            : base(slot, description, new IntDecoderEngine(), endianness, scalingFactor, 4)
        {}
    }
}

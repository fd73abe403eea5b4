/*
 * Decodes unsigned integers from one, two or four registers by arithmetic rather than
 * BitConverter, so host byte order plays no part; subclasses fix each size.
 */
using System.Collections.Generic;
using HardwareComponents.Interfaces.Decoders;

namespace HardwareComponents.Decoders
{
    /// <inheritdoc />
    public sealed class UIntDecoderEngine : IValueDecoderEngine
    {
        /// <inheritdoc />
        public double Decode(ushort[] registerValues)
        {
            var count = registerValues.Length;
            // Accumulating in double is exact up to 2^53; four-register values above that are
            // rounded.
            double result = 0;

            for (var i = 0; i < count; i++)
            {
                // Register i is weighted by 2^(16·(count−1−i)), which makes index 0 the most
                // significant. The ulong cast keeps shifts of 32 and 48 from being masked as they
                // would be on int. Example: {0x0001, 0x0002} yields 65538.
                result += ((ulong) registerValues[i]) << ((count - 1 - i) * 16);
            }

            return result;
        }

        /// <inheritdoc />
        public List<int> SupportedRegisterSizes { get; } = new List<int> {1 /* 16-Bit */, 2 /* 32-Bit */, 4/* 64-Bit */};
    }
    
    public sealed class UInt16Decoder : ElectricMeterValueDecoder
    {
        public UInt16Decoder(uint slot, string description, Endianness endianness, double scalingFactor)
            : base(slot, description, new UIntDecoderEngine(), endianness, scalingFactor, 1)
        {}
    }

    public sealed class UInt32Decoder : ElectricMeterValueDecoder
    {
        public UInt32Decoder(uint slot, string description, Endianness endianness, double scalingFactor)
            : base(slot, description, new UIntDecoderEngine(), endianness, scalingFactor, 2)
        {}
    }
    
    public sealed class UInt64Decoder : ElectricMeterValueDecoder
    {
        public UInt64Decoder(uint slot, string description, Endianness endianness, double scalingFactor)
            : base(slot, description, new UIntDecoderEngine(), endianness, scalingFactor, 4)
        {
        }
    }
}

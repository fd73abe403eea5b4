/*
 * Decodes a two-register value whose first high byte is a signed power-of-ten exponent and whose
 * remaining 24 bits are an unsigned mantissa.
 */
using System;
using System.Collections.Generic;
using HardwareComponents.Interfaces.Decoders;

namespace HardwareComponents.Decoders
{
    /// <inheritdoc />
    public sealed class IskraT5DecoderEngine : IValueDecoderEngine
    {
        /// <inheritdoc />
        public double Decode(ushort[] registerValue)
        {
            // Example: {0xFE00, 0x04D2} gives exponent −2 and mantissa 1234, so the result is
            // 12.34.
            var exponent = (sbyte) (registerValue[0] >> 8);
            return ((uint) ((registerValue[0] & 0xFF) << 16) | registerValue[1]) * Math.Pow(10, exponent);
        }

        /// <inheritdoc />
        public List<int> SupportedRegisterSizes { get; } = new List<int> {2};
    }

    public sealed class IskraDecoder : ElectricMeterValueDecoder
    {
        /// <summary>
        /// Register order is fixed to pass-through, so register 0 must hold the exponent.
        /// </summary>
        public IskraDecoder(uint slot, string description, double scalingFactor)
            : base(slot, description, new IskraT5DecoderEngine(), Endianness.LittleEndian, scalingFactor, 2)
        {
        }
    }
}

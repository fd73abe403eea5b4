/*
 * Turns a fixed-size block of 16-bit meter registers into a scaled double. The constructor
 * validates the scaling factor, checks the register size against the engine's
 * SupportedRegisterSizes and picks a register-order delegate. ParseValue then checks the array
 * length, applies that delegate, lets the engine decode and multiplies by the factor. The
 * subclasses shown elsewhere each fix the engine and register size.
 */
using System;
using System.Linq;
using HardwareComponents.Interfaces.Decoders;
using HardwareComponentsShared.Interfaces.Decoders;
using log4net;

namespace HardwareComponents.Decoders
{
    /// <inheritdoc />
    public class ElectricMeterValueDecoder : IElectricMeterValueDecoder
    {
        public enum Endianness
        {
            LittleEndian,
            BigEndian
        }

        private readonly ILog _logger;
        private readonly EndiannessCorrectionDelegate _correctEndianness;
        private readonly IValueDecoderEngine _decoderEngine;
        private readonly double _scalingFactor;

        public ElectricMeterValueDecoder(uint slot, string description, IValueDecoderEngine decoderEngine,
            Endianness endianness, double scalingFactor, ushort registerSize)
        {
            // The logger name embeds slot and description, so messages from several decoders can
            // be told apart.
            _logger = LogManager.GetLogger(GetType().FullName + "[" + slot + "/" + description + "]: ");

            // Zero, NaN and both infinities are refused here, before anything is stored, because
            // every decoded value is multiplied by this factor.
            switch (scalingFactor)
            {
                case 0:
                    throw new ArgumentOutOfRangeException(nameof(scalingFactor), scalingFactor,
                        "Scaling factor must not be zero");
                case double.NaN:
                    throw new ArgumentOutOfRangeException(nameof(scalingFactor), scalingFactor,
                        "Scaling factor must not be NaN");
                case double.NegativeInfinity:
                    throw new ArgumentOutOfRangeException(nameof(scalingFactor), scalingFactor,
                        "Scaling factor must not be -Inf");
                case double.PositiveInfinity:
                    throw new ArgumentOutOfRangeException(nameof(scalingFactor), scalingFactor,
                        "Scaling factor must not be +Inf");
            }

            _scalingFactor = scalingFactor;
            _logger.Info($"Scaling factor: {scalingFactor}");

            // A size the engine cannot decode fails at construction; for example, register size 3
            // fails with the floating-point engine, whose list is 1, 2 and 4.
            if (!decoderEngine.SupportedRegisterSizes.Contains(registerSize))
            {
                throw new NotSupportedException(
                    $"{decoderEngine.GetType().FullName} does not support register size {registerSize}");
            }

            // LittleEndian hands the array to the engine as read; BigEndian reverses the order of
            // the registers, not the bytes inside each one.
            switch (endianness)
            {
                case Endianness.LittleEndian:
                    _logger.Info($"Input is set to little-endian");
                    _correctEndianness = PassThrough;
                    break;

                case Endianness.BigEndian:
                    _logger.Info($"Input is set to big-endian");
                    _correctEndianness = InvertOrder;
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(endianness), endianness,
                        "Invalid endianness configuration requested");
            }

            _decoderEngine = decoderEngine;
            RegisterSize = registerSize;
        }

        /// <inheritdoc />
        public ushort RegisterSize { get; }

        /// <inheritdoc />
        public double ParseValue(ushort[] registerValue)
        {
            if (registerValue == null)
                throw new ArgumentNullException(nameof(registerValue));
            if (registerValue.Length != RegisterSize)
                throw new ArgumentException(
                    $"Invalid array length. Expected {RegisterSize}, got {registerValue.Length}",
                    nameof(registerValue));

            // Example: an Int16 decoder with factor 0.1 and input {0x00FA} decodes 250 and returns
            // 25.0. The length check above means the engine only sees arrays of RegisterSize
            // elements.
            return _decoderEngine.Decode(_correctEndianness(registerValue)) * _scalingFactor;
        }

        private delegate ushort[] EndiannessCorrectionDelegate(ushort[] input);

        private static ushort[] PassThrough(ushort[] input) => input;
        private static ushort[] InvertOrder(ushort[] input) => input.Reverse().ToArray();
    }
}

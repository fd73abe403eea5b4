/*
 * Converts between pairs or quadruples of Modbus register words and floating-point values, with
 * the most significant word in the first register. The byte placement relies on BitConverter using
 * the platform's little-endian order.
 */
using System;

namespace HardwareComponents.ChargePoints.Implementations
{
    public static class Helper
    {
        public static float FromRegistryValueToFloat(this ushort[] registerValue)
        {
            // Needs exactly two registers, otherwise NaN; a null array throws. Example: {0x4148,
            // 0x0000} yields 12.5f.
            if (registerValue.Length != 2)
            {
                return float.NaN;
            }

            byte[] byteArray = new byte[4];
            Buffer.BlockCopy(BitConverter.GetBytes(registerValue[1]), 0, byteArray, 0, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(registerValue[0]), 0, byteArray, 2, 2);
            return BitConverter.ToSingle(byteArray, 0);
        }

        public static double FromRegistryValueToDouble(ushort[] registerValue)
        {
            // Needs exactly four registers, with register 0 holding the most significant word;
            // other lengths give NaN.
            if (registerValue.Length != 4)
            {
                return double.NaN;
            }

            byte[] byteArray = new byte[8];
            Buffer.BlockCopy(BitConverter.GetBytes(registerValue[3]), 0, byteArray, 0, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(registerValue[2]), 0, byteArray, 2, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(registerValue[1]), 0, byteArray, 4, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(registerValue[0]), 0, byteArray, 6, 2);
            return BitConverter.ToDouble(byteArray, 0);
        }

        public static ushort[] ConvertTo32BitRegisterValue(double value, double? multiplier = null)
        {
            // NaN is encoded as two 0xFFFF words.
            if (double.IsNaN(value))
            {
                return new ushort[] { ushort.MaxValue, ushort.MaxValue };
            }

            // The value is scaled, then narrowed to float, so precision beyond single precision is
            // lost; e.g. 1.25 with multiplier 10 gives 12.5f.
            double? scaledValue = multiplier == null ? value : value * multiplier;
            var bytes = BitConverter.GetBytes(Convert.ToSingle(scaledValue));

            if (bytes.Length != 4)
            {
                return new ushort[] { ushort.MaxValue, ushort.MaxValue };
            }

            // High word first, the inverse of FromRegistryValueToFloat: 12.5 yields {0x4148,
            // 0x0000}.
            return new ushort[] { BitConverter.ToUInt16(bytes, 2), BitConverter.ToUInt16(bytes, 0) };
        }
    }
}

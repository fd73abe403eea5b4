/*
 * Widens an IEEE 754 half-precision value to single precision by rebasing its exponent and
 * shifting sign, exponent and mantissa into place.
 */
using System;

namespace HardwareComponents.Decoders.Helper
{
    class HalfFloat
    {
        public static float HalfToSingle(byte[] value, int startIndex)
        {
            var halfBits = BitConverter.ToInt16(value, startIndex);

            var mant = halfBits & 0x03ff;
            var exp = halfBits & 0x7c00;
            if (exp == 0x7c00) exp = 0x3fc00;
            else if (exp != 0)
            {
                // Adds the bias difference 127 − 15 = 112 in the exponent field; for 0x3C00 (1.0)
                // this gives 0x3F800000 after the final shift by 13.
                exp += 0x1c000;
            }
            else if (mant != 0)
            {
                // Subnormal input is normalized by shifting until the implicit bit appears,
                // lowering the exponent once per shift.
                exp = 0x1c400;
                do
                {
                    mant <<= 1;
                    exp -= 0x400;
                } while ((mant & 0x400) == 0);
                mant &= 0x3ff;
            }

            return BitConverter.ToSingle(
                BitConverter.GetBytes((halfBits & 0x8000) << 16 | (exp | mant) << 13), 0);
        }
    }
}

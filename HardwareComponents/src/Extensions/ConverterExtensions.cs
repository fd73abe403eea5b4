/*
 * Formats ushort values as uppercase hexadecimal without zero padding. For example, {10, 255}
 * gives "0xA 0xFF", or "A FF" without the prefix, and an empty array gives an empty string.
 */
using System.Linq;

namespace HardwareComponents.Extensions {
    public static class ConverterExtensions {
        public static string ToHexString(this ushort[] @this, bool withoutPrefix = false) {
            return string.Join(' ', @this.Select(elem => ToHexString(elem, withoutPrefix)).ToList());
        }

        public static string ToHexString(this ushort @this, bool withoutPrefix = false) {
            return $"{(withoutPrefix ? string.Empty : "0x")}{@this:X}";
        }
    }
}

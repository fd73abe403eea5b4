/*
 * Unpacks raw values into typed structures by masking bits: an RGB colour from the low three bytes
 * of a uint, and control, dimming/blinds and scene values from single bytes.
 */
using IIscAppLoaderInterfaces;

namespace CyvaBex
{
    public static class KnxValueDecoder
    {
        /// <summary>
        /// Bits 23 to 16 give the first component, 15 to 8 the second and 7 to 0 the third. For
        /// 0x123456 that is 0x12, 0x34 and 0x56; the top byte is ignored.
        /// </summary>
        public static DptColourRGB ParseRgb(uint rawValue)
        {
            return new DptColourRGB(
                (byte)((rawValue & 0xFF0000u) >> 16),
                (byte)((rawValue & 0x00FF00u) >> 8),
                (byte) (rawValue & 0x0000FFu));
        }

        public static DptControl ParseControl(byte rawValue)
        {
            bool isLargeMovement = (rawValue & 0x02) == 0x02;
            bool isEnabled       = (rawValue & 0x01) == 0x01;
            return new DptControl(isLargeMovement, isEnabled);
        }

        /// <summary>
        /// Bit 3 is the flag and bits 2 to 0 are the kind, so 0x0B sets the flag with kind 3.
        /// </summary>
        public static DptControlDimmingBlinds ParseControlDimmingBlinds(byte rawValue)
        {
            bool isActionRequired = (rawValue & 0x08) == 0x08;
            byte kind = (byte)(rawValue & 0x07);
            return new DptControlDimmingBlinds(isActionRequired, kind);
        }

        /// <summary>
        /// Both scene parsers take the scene number from the low six bits (0 to 63). This one reads
        /// its flag from bit 6 and ParseSceneControl from bit 7, so 0xC5 gives scene 5 with the
        /// flag set in both.
        /// </summary>
        public static DptSceneInfo ParseSceneInfo(byte rawValue)
        {
            byte sceneNumber = (byte)(rawValue & 0x3F);
            return new DptSceneInfo((rawValue & 0x40) == 0x40, sceneNumber);
        }

        public static DptSceneControl ParseSceneControl(byte rawValue)
        {
            byte sceneNumber = (byte)(rawValue & 0x3F);
            return new DptSceneControl((rawValue & 0x80) > 0, sceneNumber);
        }
    }
}

/*
 * Immutable wrapper that gives a firmware version string its own type.
 */
namespace HardwareComponentsShared.DataTypes
{
    public struct FirmwareVersion
    {
        public readonly string Value;

        public FirmwareVersion(string value)
        {
            Value = value;
        }
    }
}

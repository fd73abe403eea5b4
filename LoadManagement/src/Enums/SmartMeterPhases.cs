/*
 * Phase count of the smart meter; each value equals its number of phases.
 */
namespace LoadManagement.Enums
{
    public enum SmartMeterPhases
    {
        One = 1,
        Three = 3
    }
}

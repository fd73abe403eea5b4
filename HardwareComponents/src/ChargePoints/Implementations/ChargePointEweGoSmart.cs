/*
 * Defines a charge point variant that uses the Keba base class unchanged.
 */
namespace HardwareComponents.ChargePoints.Implementations;
public sealed class ChargePointEweGoSmart : ChargePointKebaBase
{
    public ChargePointEweGoSmart(ChargePointParameters p)
        : base(p)
    {
    }
}

/*
 * Turns a charge point plus an object member into a callback that takes an untyped value; the KNX
 * current unit is configured separately.
 */
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponents.Interfaces;
using UnitValues;

namespace EChargeIIApp
{
    public delegate void ChargePointOperation(object o);

    public interface IChargePointValueProcessor
    {
        void ConfigureKnxCurrentUnit(CurrentUnit unit);
        ChargePointOperation ChargePointOperationAction(IGridInterruptableChargePoint cp, CoChargePoint co);
    }
}

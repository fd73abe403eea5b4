/*
 * Converts a raw KNX object into a CurrentValue, using a unit fixed at construction; the factory
 * chooses the subclass and the unit.
 */
using System;
using UnitValues;

namespace EChargeIIApp.Converters
{
    public abstract class KnxValueToCurrentValue
    {
        public abstract CurrentValue FromKnxValue(object value);
    }

    public class KnxCurrentValueToCurrentValue : KnxValueToCurrentValue
    {
        private readonly CurrentUnit _unit;

        public KnxCurrentValueToCurrentValue(CurrentUnit unit)
        {
            _unit = unit;
        }

        public override CurrentValue FromKnxValue(object value) => new CurrentValue(Convert.ToDouble(value), _unit);
    }

    public class KnxPowerValueToCurrentValue : KnxValueToCurrentValue
    {
        private readonly PowerUnit _unit;

        public KnxPowerValueToCurrentValue(PowerUnit unit)
        {
            _unit = unit;
        }

        public override CurrentValue FromKnxValue(object value) => new CurrentValue(new PowerValue(Convert.ToDouble(value), _unit));
    }
}

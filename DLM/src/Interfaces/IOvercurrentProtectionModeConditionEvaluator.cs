/*
 * Tests one slot's condition from its minimum current, setpoint and allowance, returning true or
 * false.
 */
using DLM.Events;
using UnitValues;

namespace DLM.Interfaces
{
    public interface IOvercurrentProtectionModeConditionEvaluator
    {
        bool Evaluate(CurrentValue minCurrentValue, CurrentValue chargingCurrentSetpoint,
            Allowance chargepointAllowance);
    }
}

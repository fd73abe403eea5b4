/*
 * Single-method contract that picks the current setpoint from the requested setpoint and four
 * boolean conditions.
 */
using UnitValues;

namespace LoadManagement.Interfaces
{
    public interface ICurrentSetpointSelector
    {
        CurrentValue Select(CurrentValue chargingCurrentSetpoint, bool peakConsumerActive, bool smartMeterError, bool chargePointAllowed, bool overcurrentWarningActive);
    }
}

/*
 * Picks the current setpoint to use from a requested setpoint and four condition flags.
 */
using UnitValues;

namespace DLM.Interfaces
{
    public interface ICurrentSetpointSelector
    {
        CurrentValue Select(CurrentValue chargingCurrentSetpoint, bool peakConsumerActive, bool smartMeterError, bool chargePointAllowed, bool overcurrentWarningActive);
    }
}

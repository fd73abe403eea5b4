using LoadManagement.Events;
using UnitValues;

namespace LoadManagement.Interfaces
{
    /// <summary>
    /// Based on the minimal load in a 3 phased AC environment, each chargepoint can use 3 * 6A = 18A.
    /// If there are multiple chargepoints on the same phase, this value has to be de-rated to avoid 3 phase charging.
    /// Because the EV can not distinguish from 3 phase charging with one or two chargepoints with 18A.
    /// <br />
    /// Because we can charge:
    /// One wallbox with max. available fuse with limitation to 18A
    /// Two or more wallboxes in different phases with limitation to 6A
    /// Two ore more wallboxes in similar phase(s) limit to 3A.
    /// This logic is encapsulated in this interface.
    /// <br/>
    /// We can also use this logic to detect over-current problems with multiple wallboxes in the same phase
    /// and limit the available base current of the wallbox.
    /// If we have only one wallbox in a phase, we detect, if the charging current setpoint exceeds the minimal
    /// chargeable current.
    /// </summary>
    public interface IOvercurrentProtectionModeConditionEvaluator
    {
        /// <summary>
        /// Evaluates rules to find, if mode must be changed.
        /// </summary>
        bool Evaluate(CurrentValue minCurrentValue, CurrentValue chargingCurrentSetpoint, Allowance chargepointAllowance);
    }
}

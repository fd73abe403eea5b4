using LoadManagement.Enums;
using UnitValues;

namespace LoadManagement.Interfaces
{
    /// <summary>
    /// This interface defines how we can check for the overcurrent state.
    /// In a 1-phase setup or multiple chargers on same phase, the sum of all wallboxes can be
    /// too higher than the base current.
    /// If this is the case, this interface will signal this state. We have to notify the charging station about that.
    /// </summary>
    public interface IOvercurrentDeterminator
    {
        /// <summary>
        /// Evaluates the state of the overcurrent agains the given base current.
        /// </summary>
        /// <param name="mode">OC mode.</param>
        OvercurrentState Evaluate(OvercurrentProtectionMode mode, CurrentValue baseCurrent, CurrentValue chargePointReadingSum);
    }
}

/*
 * Judges the overcurrent state from a protection mode, the base current and the summed charge
 * point readings.
 */
using DLM.Events;
using UnitValues;

namespace DLM.Interfaces
{
    public interface IOvercurrentDeterminator
    {
        OvercurrentState Evaluate(OvercurrentProtectionMode mode, CurrentValue baseCurrent, CurrentValue chargePointReadingSum);
    }
}

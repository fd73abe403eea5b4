using System;
using LoadManagement.Enums;
using LoadManagement.Interfaces;
using UnitValues;

namespace LoadManagement
{
    /// <summary>Evaluate if a charging point triggers overcurrent</summary>
    public class OvercurrentDeterminator : IOvercurrentDeterminator
    {
        private static readonly CurrentValue Threshold1A = new CurrentValue(1, CurrentUnit.Ampere);
        private static readonly CurrentValue Threshold10A = new CurrentValue(10, CurrentUnit.Ampere);

        /// <summary>Evaluate if a chargepoint triggers overcurrent</summary>
        /// <param name="mode">Current operating mode</param>
        /// <param name="baseCurrent">Provided base current</param>
        /// <param name="chargePointReadingSum">Sum of current readings of all physically attached electric vehicles</param>
        public OvercurrentState Evaluate(OvercurrentProtectionMode mode, CurrentValue baseCurrent, CurrentValue chargePointReadingSum)
        {
            // Only the current measured above the base current counts. For example, 42 A measured
            // with a 32 A base gives 10 A, which exceeds 1 A but not 10 A.
            var activeCurrent = chargePointReadingSum - baseCurrent;

            // The comparison is strict: exactly the threshold is still Inactive.
            return (activeCurrent > GetThreshold(mode)) ? OvercurrentState.Active : OvercurrentState.Inactive;
        }

        private static CurrentValue GetThreshold(OvercurrentProtectionMode mode)
        {
            switch (mode)
            {
                case OvercurrentProtectionMode.Threshold1A:
                    return Threshold1A;
                case OvercurrentProtectionMode.Threshold10A:
                    return Threshold10A;
                default:
                    // Any mode other than the two thresholds throws.
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }
        }
    }
}

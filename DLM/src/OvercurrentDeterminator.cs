/*
 * Reports overcurrent when the sum of charge-point readings exceeds the base current by more than
 * the threshold of the given mode, which is 1 A or 10 A.
 */
using System;
using DLM.Interfaces;
using UnitValues;

namespace DLM
{
    public class OvercurrentDeterminator : IOvercurrentDeterminator
    {
        private static readonly CurrentValue Threshold1A = new CurrentValue(1.0, CurrentUnit.A);
        private static readonly CurrentValue Threshold10A = new CurrentValue(10.0, CurrentUnit.A);

        public OvercurrentState Evaluate(OvercurrentProtectionMode mode, CurrentValue baseCurrent, CurrentValue chargePointReadingSum)
        {
            var diff = chargePointReadingSum - baseCurrent;
            var threshold = GetThreshold(mode);
            // The comparison is strict. With a base of 16 A in 10 A mode, a sum of 26 A gives a
            // difference of 10 A and stays Inactive, while 27 A gives Active.
            return diff > threshold ? OvercurrentState.Active : OvercurrentState.Inactive;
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
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }
        }
    }
}

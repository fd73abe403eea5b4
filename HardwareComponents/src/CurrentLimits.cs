using System;
using System.Diagnostics.CodeAnalysis;
using UnitValues;

#nullable enable
namespace HardwareComponents {
    /// <summary>
    ///     <para>
    ///         Current limits. Lazy unit, nullable values.
    ///         NaN results are equivalent to null values.
    ///     </para>
    /// </summary>
    public class CurrentLimits : CurrentLimitsImmutable {
        /// <summary>
        ///     <para>Default constructor. Lazy unit, nullable values.</para>
        /// </summary>
        public CurrentLimits() {}

        /// <summary>Copy constructor. Shallow copy.</summary>
        /// <param name="other">Other limit object, for copying.</param>
        public CurrentLimits(CurrentLimits other) : base(other) {}

        /// <summary>Fill in constructor.</summary>
        /// <param name="min">Minimum current value.</param>
        /// <param name="max">Maximum current value.</param>
        public CurrentLimits(CurrentValue? min, CurrentValue? max) : base(min, max) {}

        /// <summary>
        /// Sets both bounds at once; passing null for a bound removes that bound.
        /// </summary>
        public void ChangeTo(CurrentValue? min, CurrentValue? max) {
            Min = min;
            Max = max;
        }

        /// <summary>
        /// A null argument clears both bounds rather than leaving the old ones in place.
        /// </summary>
        public void ChangeTo(CurrentLimits? newLimits) {
            if (newLimits == null) {
                Min = null;
                Max = null;
                return;
            }

            Min = newLimits.Min;
            Max = newLimits.Max;
        }
    }
}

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
    public class CurrentLimitsImmutable : IEquatable<CurrentLimitsImmutable> {
        /// <summary>
        ///     <para>Default constructor. Lazy unit, nullable values.</para>
        /// </summary>
        public CurrentLimitsImmutable() {}

        /// <summary>Copy constructor. Shallow copy.</summary>
        /// <param name="other">Other limit object, for copying.</param>
        public CurrentLimitsImmutable(CurrentLimitsImmutable other) {
            Min = other.Min;
            Max = other.Max;
        }

        /// <summary>Fill in constructor.</summary>
        /// <param name="min">Minimum current value.</param>
        /// <param name="max">Maximum current value.</param>
        public CurrentLimitsImmutable(CurrentValue? min, CurrentValue? max) {
            Min = min;
            Max = max;
        }

        public CurrentValue? Min { get; protected set; }
        public CurrentValue? Max { get; protected set; }

        public override string ToString() { return $"[{(Min == null ? "<null>" : $"{Min}")}..{(Max == null ? "<null>" : $"{Max}")}]"; }

        /// <summary>
        /// Clamps a non-null, non-NaN current into [Min, Max] in place and returns true only when
        /// it was changed. Null or NaN input is left as is and returns false. Max is checked first,
        /// so if Min exceeds Max the result is Max.
        /// </summary>
        public bool PushIntoLimits(ref CurrentValue? current) {
            if (current == null) return false;

            if (current.IsNaN) return false;

            if (Max != null && current > Max) {
                current = Max;
                return true;
            }

            if (Min != null && current < Min) {
                current = Min;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Two limit objects are equal when both Min and Max are equal, with null matching null.
        /// </summary>
        public bool Equals(CurrentLimitsImmutable? other) {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            return Equals(Min, other.Min) && Equals(Max, other.Max);
        }
    }
}

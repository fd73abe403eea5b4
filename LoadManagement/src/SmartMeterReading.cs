/*
 * Value object for one smart meter reading, with an optional current for each phase L1 to L3; null
 * means the phase was not reported. Equality and the hash code compare all three phases by value,
 * with null equal only to null. ToString lists only the phases present.
 */
using UnitValues;

namespace LoadManagement
{
    public class SmartMeterReading
    {
        public CurrentValue CurrentL1 { get; set; }

        public CurrentValue CurrentL2 { get; set; }

        public CurrentValue CurrentL3 { get; set; }

        /// <inheritdoc />
        public override string ToString()
        {
            var result = "";

            // Example: L1 and L3 set give "L1: <value>, L3: <value>" once the trailing separator
            // is trimmed; with no phase set, the text is "SmartMeterStatus".
            if (CurrentL1 == null && CurrentL2 == null && CurrentL3 == null)
            {
                result = "SmartMeterStatus";
            }
            else
            {
                if (CurrentL1 != null)
                {
                    result = $"L1: {CurrentL1}, ";
                }

                if (CurrentL2 != null)
                {
                    result += $"L2: {CurrentL2}, ";
                }

                if (CurrentL3 != null)
                {
                    result += $"L3: {CurrentL3}, ";
                }
                // At least one phase was appended in this branch, so the string ends with ", " and
                // removing two characters is always valid.
                result = result.Substring(0, result.Length - 2);
            }
            return result;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // Requires an exact type match, so an instance of a subclass never equals a
            // SmartMeterReading.
            if (obj.GetType() != typeof(SmartMeterReading))
            {
                return false;
            }

            return Equals((SmartMeterReading)obj);
        }

        /// <summary>
        /// Uses the static object.Equals, so two null phases compare equal; other itself must not
        /// be null, because this overload does not check it.
        /// </summary>
        public bool Equals(SmartMeterReading other)
        {
            return Equals(CurrentL1, other.CurrentL1) && Equals(CurrentL2, other.CurrentL2) && Equals(CurrentL3, other.CurrentL3);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            unchecked
            {
                // Each phase hash, or 0 for null, is folded in by multiplying by 397 and XOR-ing;
                // unchecked lets the multiplication wrap instead of throwing.
                var hashCode = (CurrentL1 != null ? CurrentL1.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (CurrentL2 != null ? CurrentL2.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (CurrentL3 != null ? CurrentL3.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}

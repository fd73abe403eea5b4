/*
 * Holds one smart meter reading with optional per-phase currents, where null means no value for
 * that phase. It provides a readable text form and value equality over all three phases, with a
 * matching hash code.
 */
using UnitValues;

namespace DLM
{
    public class SmartMeterReading
    {
        public CurrentValue CurrentL1 { get; set; }
        public CurrentValue CurrentL2 { get; set; }
        public CurrentValue CurrentL3 { get; set; }

        public override string ToString()
        {
            var text = "";
            if (CurrentL1 == null && CurrentL2 == null && CurrentL3 == null)
            {
                text = "SmartMeterStatus";
            }
            else
            {
                if( CurrentL1 != null )
                    text = string.Format("L1: {0}, ", CurrentL1);

                if (CurrentL2 != null)
                    text += string.Format("L2: {0}, ", CurrentL2);

                if (CurrentL3 != null)
                    text += string.Format("L3: {0}, ", CurrentL3);

                // Each present phase appends ", ", so the last two characters are cut; a reading
                // with only L2 gives "L2: " followed by its value.
                text = text.Substring(0, text.Length - 2);
            }

            return text;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            // Exact type match, so instances of a subclass never compare equal.
            if (obj.GetType() != typeof (SmartMeterReading)) return false;
            return Equals((SmartMeterReading) obj);
        }

        public bool Equals(SmartMeterReading other)
        {
            // Other must not be null; phases compare with the static Equals, so two null phases
            // match.
            return Equals(CurrentL1, other.CurrentL1) && Equals(CurrentL2, other.CurrentL2) && Equals(CurrentL3, other.CurrentL3);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int result = (CurrentL1 != null ? CurrentL1.GetHashCode() : 0);
                // Multiplying by 397 before the XOR makes the hash depend on which phase holds
                // which value.
                result = (result*397) ^ (CurrentL2 != null ? CurrentL2.GetHashCode() : 0);
                result = (result*397) ^ (CurrentL3 != null ? CurrentL3.GetHashCode() : 0);
                return result;
            }
        }
    }
}

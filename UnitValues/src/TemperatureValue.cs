using System;

namespace UnitValues
{
    /**
     * Repräsentiert eine Temperatur.
     **/
    public class TemperatureValue
    {

        // Instanz Variablen
        private double Value { get; set; }
        private TemperatureUnit Unit { get; set; }
        private double Difference { get; set; }

        /**
         * Ein neuw TemperatureValue anlegen.
         **/
        public TemperatureValue(double value, TemperatureUnit unit)
        {
            this.Value = value;
            this.Unit = unit;
            // The tolerance is fixed because Celsius is the only unit: values within 0.00001 °C
            // are equal.
            this.Difference = 0.00001;
        }

        /**
         * Den Wert in Grad Celsius erhalten.
         **/
        public double AsDegCelsius
        {
            // Returns the stored number unchanged; there is no other unit to convert from.
            get { return this.Value; }
        }
         
        /**
         * Gibt an, ob der erste Wert kleiner oder gleich dem zweiten Wert ist.
         **/
        public static bool operator <=(TemperatureValue tv1, TemperatureValue tv2)
        {
            // TemperatureValue has no == overload, so this is a plain reference test. A null left
            // operand makes every comparison false. A null right operand makes >= and > true.
            if (tv1 == null) return false;
            return tv1.IsLessOrEqual(tv2);
        }

        /**
         * Gibt an, ob der erste Wert größer oder gleich dem zweiten Wert ist.
         **/
        public static bool operator >=(TemperatureValue tv1, TemperatureValue tv2)
        {
            if (tv1 == null) return false;
            return !tv1.IsLess(tv2);
        }

        /**
         * Gibt an, ob der erste Wert kleiner als der zweite Wert ist.
         **/
        public static bool operator <(TemperatureValue tv1, TemperatureValue tv2)
        {
            if (tv1 == null) return false;
            return tv1.IsLess(tv2);
        }

        /**
         * Gibt an, ob der erste Wert größer als der zweite Wert ist.
         **/
        public static bool operator >(TemperatureValue tv1, TemperatureValue tv2)
        {
            if (tv1 == null) return false;
            return !tv1.IsLessOrEqual(tv2);
        }

        /**
         * Zwei TemperatureValue-Werte addieren..
         **/
        public static TemperatureValue operator +(TemperatureValue tv1, TemperatureValue tv2)
        {
            if (tv1 == null || tv2 == null) return null;
            // Plain sum of the Celsius numbers, e.g. 20 °C + 5 °C = 25 °C.
            return new TemperatureValue(tv1.AsDegCelsius + tv2.AsDegCelsius, TemperatureUnit.DegCelsius);
        }

        /**
         * Zwei TemperatureValue-Werte subtrahieren.
         **/
        public static TemperatureValue operator -(TemperatureValue tv1, TemperatureValue tv2)
        {
            if (tv1 == null || tv2 == null) return null;
            // The result may be negative: 20 °C - 25 °C = -5 °C.
            return new TemperatureValue(tv1.AsDegCelsius - tv2.AsDegCelsius, TemperatureUnit.DegCelsius);
        }

        /**
         * TemperatureValue-Wert mit Zahl subtrahieren.
         **/
        public static TemperatureValue operator -(TemperatureValue tv1, double value)
        {
            if (tv1 == null) return null;
            return new TemperatureValue(tv1.AsDegCelsius - value, TemperatureUnit.DegCelsius);
        }

        /**
         * TemperatureValue-Wert mit Zahl subtrahieren.
         **/
        public static TemperatureValue operator -(TemperatureValue tv1, int value)
        {
            if (tv1 == null) return null;
            // An int argument selects this overload and gives the same result as the double one:
            // 20 °C - 5 = 15 °C.
            return new TemperatureValue(tv1.AsDegCelsius - value, TemperatureUnit.DegCelsius);
        }


        /**
         * Prüft, ob der Inhalt der beiden Objekte gleich ist.
         **/
        public override bool Equals(Object obj)
        {
            if (!(obj is TemperatureValue)) return false;
            // The type test guarantees a non-null TemperatureValue, which IsEquals relies on.
            return this.IsEquals((TemperatureValue)obj);
        }

        /**
         * Hash-Wert für dieses Objekt bilden.
         **/
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = -177567199;
                // unchecked lets the multiplication wrap on overflow instead of throwing.
                // Equals compares within a tolerance, so only the NaN state can be hashed.
                hash = (hash * (int)0xA5555529) + Double.IsNaN(this.Value).GetHashCode();
                return hash;
            }
        }


        /**
         * Den Inhalt dieses Objektes als String erhalten. (Angabe in Grad Celsius).
         **/
        public String ToDegCelsiusString()
        {
            // Formatting follows the current culture's decimal separator.
            return String.Format("{0} °C", this.AsDegCelsius);
        }

        /**
         * Den Inhalt dieses Oobjektes als String erhalten.
         **/
        public override String ToString()
        {
            return this.ToDegCelsiusString();
        }


        /**
         * Gibt an, ob der Inhalt dieser beiden Objekte gleich ist.
         **/
        private bool IsEquals(TemperatureValue value)
        {
            if (Double.IsNaN(this.Value) || Double.IsNaN(value.Value))
            {
                // Double.Equals makes two NaN values equal; NaN never equals a number.
                return this.Value.Equals(value.Value);
            }
            double compareValue = value.Value;
            return Math.Abs(this.Value - compareValue) <= this.Difference;
        }

        /**
         * Gibt an, ob der Inhalt dieses Objekts kleiner als der Inhalt des zu vergleichenden Objekts ist.
         **/
        private bool IsLess(TemperatureValue value)
        {
            if (value == null) return false;
            // Exact comparison without the tolerance. Double.CompareTo puts NaN below every
            // number.
            return this.Value.CompareTo(value.AsDegCelsius) < 0;
        }

        /**
         * Gibt an, ob der Inhalt dieses Objekts kleiner oder gleich dem Inhalt des zu vergleichenden Objekts ist.
         **/
        private bool IsLessOrEqual(TemperatureValue value)
        {
            if (value == null) return false;
            return this.Value.CompareTo(value.AsDegCelsius) < 1;
        }
    }
}

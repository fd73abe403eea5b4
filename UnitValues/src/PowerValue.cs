using System;

namespace UnitValues
{
    /**
     * Repräsentiert eine elektrische Leistung.
     **/
    public class PowerValue
    {
        // Die "Bordspannung" (Annahme für die Berechnung der Leistung aus dem Strom)
        const int VoltageOnPhase = 230;

        // Beliebte Konstanten
        public static readonly PowerValue PowerZero = new PowerValue(0.0, PowerUnit.Watt);
        /// <summary>
        /// Shown code sets Value and Unit only in the constructor, so the shared constants keep
        /// their values.
        /// </summary>
        public static readonly PowerValue PowerNaN = new PowerValue(Double.NaN, PowerUnit.Watt);

        // Instanz Variablen
        private double Value { get; set; }
        private PowerUnit Unit { get; set; }
        private double Difference { get; set; }

        /**
         * Ein neuw PowerValue anlegen.
         **/
        public PowerValue(double value, PowerUnit unit)
        {
            this.Value = value;
            this.Unit = unit;
            // 0.01 W and 0.00001 kW are the same amount, so equality between mixed units uses one
            // band.
            this.Difference = (unit == PowerUnit.Watt ? 0.01 : 0.00001);
        }

        /**
         * Einen PowerValue anlegen, der auf dem gegebenen CurrentValue beruht.
         **/
        public PowerValue(CurrentValue currentValue)
            : this(currentValue.AsAmpere * VoltageOnPhase, PowerUnit.Watt)
        {
            // intentionally left empty
        }

        /**
         * Den Wert in kW erhalten.
         **/
        public double AsKiloWatt
        {
            get
            {
                if (this.Unit == PowerUnit.KiloWatt) return this.Value;
                else return this.Value / 1000.0;
            }
        }

        /**
         * Den Wert in W erhalten.
         **/
        public double AsWatt
        {
            get
            {
                // CurrentValue divides this by 230 V: 4600 W gives 20 A. In the other direction,
                // 16 A gives 3680 W.
                if (this.Unit == PowerUnit.Watt) return this.Value;
                else return this.Value * 1000.0;
            }
        }

        /**
         * Gibt an, ob der Inhalt dieses Objekte aus nicht signifikanten Nullstellen
         * nach dem Komma besteht.
         **/
        public bool IsZero
        {
            // True for both signed zeros, false for NaN and for any nonzero value.
            get { return this.Value == -0.0; }
        }

        /**
         * Gibt an, ob der Inhalt dieses Objekte ein belieiger NaN-Wert ist.
         **/
        public bool IsNaN
        {
            get { return Double.IsNaN(this.Value); }
        }


        /**
         * Gibt an, ob der erste Wert kleiner oder gleich dem zweiten Wert ist.
         **/
        public static bool operator <=(PowerValue pv1, PowerValue pv2)
        {
            // PowerValue has no == overload, so this is a plain reference test. A null left
            // operand makes every comparison false. A null right operand makes >= and > true.
            if (pv1 == null) return false;
            return pv1.IsLessOrEqual(pv2);
        }

        /**
         * Gibt an, ob der erste Wert größer oder gleich dem zweiten Wert ist.
         **/
        public static bool operator >=(PowerValue pv1, PowerValue pv2)
        {
            if (pv1 == null) return false;
            return !pv1.IsLess(pv2);
        }

        /**
         * Gibt an, ob der erste Wert kleiner als der zweite Wert ist.
         **/
        public static bool operator <(PowerValue pv1, PowerValue pv2)
        {
            if (pv1 == null) return false;
            return pv1.IsLess(pv2);
        }

        /**
         * Gibt an, ob der erste Wert größer als der zweite Wert ist.
         **/
        public static bool operator >(PowerValue pv1, PowerValue pv2)
        {
            if (pv1 == null) return false;
            return !pv1.IsLessOrEqual(pv2);
        }

        /**
         * Zwei PowerValue-Werte subtrahieren.
         **/
        public static PowerValue operator -(PowerValue pv1, PowerValue pv2)
        {
            if (pv1 == null || pv2 == null) return null;
            // A shared unit is kept; mixed units give kW: 2 kW - 500 W = 1.5 kW.
            if (pv1.Unit == pv2.Unit)
            {
                return new PowerValue(pv1.Value - pv2.Value, pv1.Unit);
            }
            else
            {
                return new PowerValue(pv1.AsKiloWatt - pv2.AsKiloWatt, PowerUnit.KiloWatt);
            }
        }

        /**
         * Zwei PowerValue-Werte addieren..
         **/
        public static PowerValue operator +(PowerValue pv1, PowerValue pv2)
        {
            if (pv1 == null || pv2 == null) return null;
            // 500 W + 700 W stays 1200 W, but 500 W + 1 kW gives 1.5 kW.
            if (pv1.Unit == pv2.Unit)
            {
                return new PowerValue(pv1.Value + pv2.Value, pv1.Unit);
            }
            else
            {
                return new PowerValue(pv1.AsKiloWatt + pv2.AsKiloWatt, PowerUnit.KiloWatt);
            }
        }

        /**
         * Prüft, ob der Inhalt der beiden Objekte gleich ist.
         **/
        public override bool Equals(Object obj)
        {
            if (!(obj is PowerValue)) return false;
            // The type test guarantees a non-null PowerValue, which IsEquals relies on because
            // it has no null test.
            return this.IsEquals((PowerValue)obj);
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
                // Equals compares across units within a tolerance, so only the NaN state can be hashed.
                hash = (hash * (int)0xA5555529) + this.IsNaN.GetHashCode();
                return hash;
            }
        }


        /**
         * Den Inhalt dieses Objektes als String erhalten. (Angabe in Watt).
         **/
        public String ToWattString()
        {
            // Formatting follows the current culture's decimal separator.
            return String.Format("{0} W", this.AsWatt);
        }

        /**
         * Den Inhalt dieses Objektes als String erhalten. (Angabe in Kilowatt).
         **/
        public String ToKiloWattString()
        {
            return String.Format("{0} kW", this.AsKiloWatt);
        }

        /**
         * Den Inhalt dieses Oobjektes als String erhalten.
         **/
        public override String ToString()
        {
            String unitString = (this.Unit == PowerUnit.Watt ? "W" : "kW");
            return String.Format("{0} {1}", this.Value, unitString);
        }

        /**
         * Gibt an, ob der Inhalt dieser beiden Objekte gleich ist.
         **/
        private bool IsEquals(PowerValue value)
        {
            if (Double.IsNaN(this.Value) || Double.IsNaN(value.Value))
            {
                // Double.Equals treats NaN as equal to NaN, so two NaN values are equal and NaN
                // never equals a number.
                return this.Value.Equals(value.Value);
            }
            double compareValue = value.Value;
            if (this.Unit != value.Unit)
            {
                compareValue = (this.Unit == PowerUnit.Watt ? value.AsWatt : value.AsKiloWatt);
            }
            return Math.Abs(this.Value - compareValue) <= this.Difference;
        }

        /**
         * Gibt an, ob der Inhalt dieses Objekts kleiner als der Inhalt des zu vergleichenden Objekts ist.
         **/
        private bool IsLess(PowerValue value)
        {
            if (value == null) return false;
            // Exact comparison in this unit, without the tolerance, so < can be true while == is
            // also true.
            return this.Value.CompareTo(this.Unit == PowerUnit.Watt ? value.AsWatt : value.AsKiloWatt) < 0;
        }

        /**
         * Gibt an, ob der Inhalt dieses Objekts kleiner oder gleich dem Inhalt des zu vergleichenden Objekts ist.
         **/
        private bool IsLessOrEqual(PowerValue value)
        {
            if (value == null) return false;
            // "< 1" means CompareTo <= 0. NaN sorts below every number.
            return this.Value.CompareTo(this.Unit == PowerUnit.Watt ? value.AsWatt : value.AsKiloWatt) < 1;
        }
    }
}

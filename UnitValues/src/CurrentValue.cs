using System;

namespace UnitValues
{
    /**
     * Repräsentiert einen elektrischen Strom.
     **/
    public class CurrentValue : IComparable
    {
        // Die "Bordspannung" (Annahme für die Berechnung der Leistung aus dem Strom)
        const int VoltageOnPhase = 230;

        // Beliebte Konstanten
        public static readonly CurrentValue CurrentZero = new CurrentValue(0.0, CurrentUnit.Ampere);
        public static readonly CurrentValue CurrentNaN = new CurrentValue(Double.NaN, CurrentUnit.Ampere);

        // Instanz Variablen
        private double Value { get; set; }
        private CurrentUnit Unit { get; set; }
        /// <summary>
        /// Shown code sets Value and Unit only in the constructor, so the shared constants keep
        /// their values.
        /// </summary>
        private double Difference { get; set; }

        /**
         * Ein neuw CurrentValue anlegen.
         **/
        public CurrentValue(double value, CurrentUnit unit)
        {
            this.Value = value;
            this.Unit = unit;
            // Tolerance for IsEquals, kept in the stored unit. 0.01 mA and 0.00001 A are both 10
            // µA, so the band is the same whichever side's unit is used. Any unit other than
            // MilliAmpere gets the Ampere tolerance.
            this.Difference = (unit == CurrentUnit.MilliAmpere ? 0.01 : 0.00001);
        }

        /**
         * Einen CurrentValue anlegen, der auf dem gegebenen PowerValue beruht.
         **/
        public CurrentValue(PowerValue powerValue)
            : this(powerValue.AsWatt / VoltageOnPhase, CurrentUnit.Ampere)
        {
            // intentionally left empty
        }

        /**
         * Den Wert in mA erhalten.
         **/
        public double AsMilliAmpere
        {
            get
            {
                // Any unit other than MilliAmpere is read as Ampere and scaled by 1000, e.g. 1.5 A
                // gives 1500 mA.
                if (this.Unit == CurrentUnit.MilliAmpere) return this.Value;
                else return this.Value * 1000.0;
            }
        }

        /**
         * Den Wert in A erhalten.
         **/
        public double AsAmpere
        {
            get
            {
                if (this.Unit == CurrentUnit.Ampere) return this.Value;
                else return this.Value / 1000.0;
            }
        }

        /**
         * Den Wert in mA gerundet erhalten.
         **/
        public double AsRoundedMilliAmpere
        {
            get
            {
                double value = (this.Unit == CurrentUnit.MilliAmpere ? this.Value : this.Value * 1000.0);
                // AwayFromZero rounds halves outward to a whole number: 2.5 mA gives 3 and -2.5 mA
                // gives -3, where default rounding would give 2 and -2.
                return Math.Round(value, MidpointRounding.AwayFromZero);
            }
        }

        /**
         * Den Wert in A gerundet erhalten.
         **/
        public double AsRoundedAmpere
        {
            get
            {
                double value = (this.Unit == CurrentUnit.Ampere ? this.Value : this.Value / 1000.0);
                // Rounds to whole amperes, e.g. 1500 mA becomes 1.5 A and then 2 A.
                return Math.Round(value, MidpointRounding.AwayFromZero);
            }
        }

        /**
         * Gibt an, ob der Inhalt didesses CurrentValue aus nicht signifikanten Nullstellen
         * nach dem Komma besteht.
         **/
        public bool IsZero
        {
            // In IEEE comparison -0.0 equals 0.0, so this is true for both signed zeros and false
            // for NaN and for any nonzero value, however small.
            get { return this.Value == -0.0; }
        }

        /**
         * Gibt an, ob der Inhalt dieses CurrentValue ein belieiger NaN-Wert ist.
         **/
        public bool IsNaN
        {
            get { return Double.IsNaN(this.Value); }
        }

        /**
         * Gibt an, ob der erste Wert kleiner oder gleich dem zweiten Wert ist.
         **/
        public static bool operator <=(CurrentValue cv1, CurrentValue cv2)
        {
            // This == is the overload, which tests the reference first, so there is no recursion.
            // A null left operand makes every comparison false. A null right operand makes <= and
            // < false but >= and > true.
            if (cv1 == null) return false;
            return cv1.IsLessOrEqual(cv2);
        }

        /**
         * Gibt an, ob der erste Wert größer oder gleich dem zweiten Wert ist.
         **/
        public static bool operator >=(CurrentValue cv1, CurrentValue cv2)
        {
            if (cv1 == null) return false;
            // This is "not less", so a null right operand gives true.
            return !cv1.IsLess(cv2);
        }

        /**
         * Gibt an, ob der erste Wert kleiner als der zweite Wert ist.
         **/
        public static bool operator <(CurrentValue cv1, CurrentValue cv2)
        {
            if (cv1 == null) return false;
            return cv1.IsLess(cv2);
        }

        /**
         * Gibt an, ob der erste Wert größer als der zweite Wert ist.
         **/
        public static bool operator >(CurrentValue cv1, CurrentValue cv2)
        {
            if (cv1 == null) return false;
            return !cv1.IsLessOrEqual(cv2);
        }

        /**
         * Zwei CurrentValue-Werte addieren..
         **/
        public static CurrentValue operator+(CurrentValue cv1, CurrentValue cv2)
        {
            if (cv1 == null || cv2 == null) return null;
            // The result stays in mA only when both operands are mA. Any mix gives A, e.g. 500 mA
            // + 1 A = 1.5 A.
            if (cv1.Unit == cv2.Unit && cv2.Unit == CurrentUnit.MilliAmpere)
            {
                return new CurrentValue(cv1.AsMilliAmpere + cv2.AsMilliAmpere, CurrentUnit.MilliAmpere);
            }
            else
            {
                return new CurrentValue(cv1.AsAmpere + cv2.AsAmpere, CurrentUnit.Ampere);
            }
        }

        /**
         * Zwei CurrentValue-Werte subtrahieren.
         **/
        public static CurrentValue operator-(CurrentValue cv1, CurrentValue cv2)
        {
            if (cv1 == null || cv2 == null) return null;
            // Same unit rule as addition: 2 A - 500 mA = 1.5 A.
            if (cv1.Unit == cv2.Unit && cv2.Unit == CurrentUnit.MilliAmpere)
            {
                return new CurrentValue(cv1.AsMilliAmpere - cv2.AsMilliAmpere, CurrentUnit.MilliAmpere);
            }
            else
            {
                return new CurrentValue(cv1.AsAmpere - cv2.AsAmpere, CurrentUnit.Ampere);
            }
        }

        /**
         * Den Inhalt des CurrentValue mit einem double multiplizieren.
         **/
        public static CurrentValue operator*(CurrentValue cv1, double multiplicator)
        {
            if (cv1 == null) return null;
            // Scales the stored value and keeps its unit: 300 mA * 2 = 600 mA.
            return new CurrentValue(cv1.Value * multiplicator, cv1.Unit);
        }

        /**
         * Den Wert dieses CurrentValue-Objekte durch den Inhalt des double-Parameters teilen.
         **/
        public static CurrentValue operator/(CurrentValue cv1, double divisor)
        {
            if (cv1 == null) return null;
            // Dividing by 0.0 follows double rules and gives Infinity or NaN, not an exception.
            return new CurrentValue(cv1.Value / divisor, cv1.Unit);
        }

        /**
         * Das Ergebnis der Division der beiden CurrentValues zurückgeben,
         * die bei der Zuweisung an double in dihausen Betrag umgerechnet werden.
         **/
        public static double operator/(CurrentValue cv1, CurrentValue cv2)
        {
            // Null on either side gives NaN instead of an exception. Both operands are read in one
            // unit, so the ratio has none: 500 mA / 2 A = 0.25.
            if (cv1 == null || cv2 == null) return Double.NaN;
            if (cv1.Unit == cv2.Unit && cv2.Unit == CurrentUnit.MilliAmpere)
            {
                return cv1.AsMilliAmpere / cv2.AsMilliAmpere;
            }
            else
            {
                return cv1.AsAmpere / cv2.AsAmpere;
            }
        }

        /**
         * Prüft, ob der Inhalt der beiden Ojekte nicht gleich ist.
         **/
        public static bool operator !=(CurrentValue cv1, CurrentValue cv2)
        {
            return !(cv1 == cv2);
        }

        /**
         * Prüft, ob der Inhalt der beiden Objekte gleich ist.
         **/
        public static bool operator ==(CurrentValue cv1, CurrentValue cv2)
        {
            // ReferenceEquals avoids calling this operator again. Two nulls are equal; null and
            // non-null are not.
            if (Object.ReferenceEquals(cv1, null)) return Object.ReferenceEquals(cv2, null);
            else return cv1.Equals(cv2);
        }

        /**
         * Soll von C# unterstützt werden, Codeanalyse sagt jedoch, dass das nicht notwendig ist. *seufz*
         * 
         * Weil das so aber schön aussieht, bilden wir das einfach mal nach, damit unittests darüber nicht meckern.
         **/
        public static CurrentValue Min(CurrentValue cv1, CurrentValue cv2)
        {
            // If cv1 is null the test is false and cv2 is returned. If only cv2 is null the test
            // is also false, so the result is null.
            if (cv1 <= cv2)
            {
                return cv1;
            }
            else
            {
                return cv2;
            }
        }

        /**
         * Soll von C# unterstützt werden, Codeanalyse sagt jedoch, dass das nicht notwendig ist. *seufz*
         * 
         * Weil das so aber schön aussieht, bilden wir das einfach mal nach, damit unittests darüber nicht meckern.
         **/
        public static CurrentValue Max(CurrentValue cv1, CurrentValue cv2)
        {
            // cv1 >= null is true and null >= cv2 is false, so Max returns the non-null argument.
            if (cv1 >= cv2)
            {
                return cv1;
            }
            else
            {
                return cv2;
            }
        }


        /**
         * Prüft, ob der Inhalt der beiden Objekte gleich ist.
         **/
        public override bool Equals(Object obj)
        {
            // The type test admits the unit subclasses (Ampere, MilliAmpere) and guarantees obj is
            // non-null when IsEquals runs.
            if (!(obj is CurrentValue)) return false;
            return this.IsEquals((CurrentValue)obj);
        }

        /**
         * Hash-Wert für dieses Objekt bilden.
         **/
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = -177567199;
                // unchecked lets the multiplication wrap on overflow instead of throwing in a
                // checked build.
                // Equals compares across units with a tolerance, so only NaN-ness can enter the
                // hash without splitting values that Equals treats as equal.
                hash = (hash * (int)0xA5555529) + this.IsNaN.GetHashCode();
                return hash;
            }
        }

        /**
         * Zwei CurrentValue-Objekt vergleichen.
         **/
        public int CompareTo(Object obj)
        {
            if (obj == null) return 1;
            CurrentValue cv = obj as CurrentValue;
            if (cv != null)
            {
                // Always compares in mA, whatever the stored units. Double.CompareTo sorts NaN
                // before every number.
                return this.AsMilliAmpere.CompareTo(cv.AsMilliAmpere);
            }
            else
            {
                throw new ArgumentException("Object is not a CurrentValue");
            }
        }

        /**
         * Den Inhalt dieses Objektes als String erhalten. (Angabe in Ampere).
         **/
        public String ToAmpereString()
        {
            // String.Format uses the current culture, so the decimal separator varies, e.g. "1,5
            // A" under German culture.
            return String.Format("{0} A", this.AsAmpere);
        }

        /**
         * Den Inhalt dieses Objektes als String erhalten. (Angabe in Milliampere).
         **/
        public String ToMilliAmpereString()
        {
            return String.Format("{0} mA", this.AsMilliAmpere);
        }

        /**
         * Den Inhalt dieses Oobjektes als String erhalten.
         **/
        public override String ToString()
        {
           String unitString = (this.Unit == CurrentUnit.MilliAmpere ? "mA" : "A");
           return String.Format("{0} {1}", this.Value, unitString);
        }

        /**
         * Gibt an, ob der Inhalt dieser beiden Objekte gleich ist.
         **/
        private bool IsEquals(CurrentValue value)
        {
            if (value == null) return false;
            // Two NaN values count as equal here; NaN never equals a number.
            if (Double.IsNaN(this.Value) || Double.IsNaN(value.Value))
            {
                return Double.IsNaN(this.Value) && Double.IsNaN(value.Value);
            }
            double compareValue = value.Value;
            if (this.Unit != value.Unit)
            {
                // The other value is converted into this unit so that this instance's tolerance
                // applies.
                compareValue = (this.Unit == CurrentUnit.Ampere ? value.AsAmpere : value.AsMilliAmpere);
            }
            return Math.Abs(this.Value - compareValue) <= this.Difference;
        }

        /**
         * Gibt an, ob der Inhalt dieses Objekts kleiner als der Inhalt des zu vergleichenden Objekts ist.
         **/
        private bool IsLess(CurrentValue value)
        {
            if (value == null) return false;
            // The other value is converted into this unit, then compared exactly without the
            // tolerance. So 1.000005 A < 1.00001 A is true, although == calls them equal.
            return this.Value.CompareTo(this.Unit == CurrentUnit.Ampere ? value.AsAmpere : value.AsMilliAmpere) < 0;
        }

        /**
         * Gibt an, ob der Inhalt dieses Objekts kleiner oder gleich dem Inhalt des zu vergleichenden Objekts ist.
         **/
        private bool IsLessOrEqual(CurrentValue value)
        {
            if (value == null) return false;
            // "< 1" means CompareTo <= 0. Double.CompareTo orders NaN below all numbers and equal
            // to itself, so NaN <= x is true.
            return this.Value.CompareTo(this.Unit == CurrentUnit.Ampere ? value.AsAmpere : value.AsMilliAmpere) < 1;
        }

        /**
         * Gibt den Inhalt des Objekts auf 100 mA abgerundet als CurrentValue zurück.
         **/
        public CurrentValue Round100mADown()
        {
            if (this.Unit == CurrentUnit.Ampere)
            {
                // Floor rounds toward negative infinity: 1.27 A gives 1.2 A, but -1.27 A gives
                // -1.3 A.
                return new CurrentValue(Math.Floor(this.Value * 10.0) / 10.0, CurrentUnit.Ampere);
            }
            else
            {
                // Same step in mA: 1270 mA gives 1200 mA.
                return new CurrentValue(Math.Floor(this.Value / 100.0) * 100.0, CurrentUnit.MilliAmpere);
            }
        }
    }
}

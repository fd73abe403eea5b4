using System;

namespace UnitValues
{
    /**
     * Repräsentiert einen elektrische Energie.
     **/
    public class EnergyValue
    {
       // Beliebte Konstanten
       public static readonly EnergyValue EnergyZero = new EnergyValue(0.0, EnergyUnit.WattHour);
       /// <summary>
       /// Shown code sets Value and Unit only in the constructor, so the shared constants keep
       /// their values.
       /// </summary>
       public static readonly EnergyValue EnergyNaN = new EnergyValue(Double.NaN, EnergyUnit.WattHour);

       // Instanz Variablen
       private double Value { get; set; }
       private EnergyUnit Unit { get; set; }
       private double Difference { get; set; }

       /**
        * Ein neuw EnergyValue anlegen.
        **/
       public EnergyValue(double value, EnergyUnit unit)
       {
            this.Value = value;
            this.Unit = unit;
            // 0.01 Wh and 0.00001 kWh are the same amount, so equality between mixed units uses
            // one band.
            this.Difference = (unit == EnergyUnit.WattHour ? 0.01 : 0.00001);
       }

       /**
        * Den Wert in kWh erhalten.
        **/
       public double AsKiloWattHour
        {
            get
            {
                // Any unit other than KiloWattHour is read as Wh, e.g. 2500 Wh gives 2.5 kWh.
                if (this.Unit == EnergyUnit.KiloWattHour) return this.Value;
                else return this.Value / 1000.0;
            }
        }

        /**
         * Den Wert in Wh erhalten.
         **/
        public double AsWattHour
        {
            get
            {
                if (this.Unit == EnergyUnit.WattHour) return this.Value;
                else return this.Value * 1000.0;
            }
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
        public static bool operator <=(EnergyValue ev1, EnergyValue ev2)
        {
            // EnergyValue has no == overload, so this is a plain reference test. A null left
            // operand makes every comparison false. A null right operand makes >= and > true.
            if (ev1 == null) return false;
            return ev1.IsLessOrEqual(ev2);
        }

        /**
         * Gibt an, ob der erste Wert größer oder gleich dem zweiten Wert ist.
         **/
        public static bool operator >=(EnergyValue ev1, EnergyValue ev2)
        {
            if (ev1 == null) return false;
            return !ev1.IsLess(ev2);
        }

        /**
         * Gibt an, ob der erste Wert kleiner als der zweite Wert ist.
         **/
        public static bool operator <(EnergyValue ev1, EnergyValue ev2)
        {
            if (ev1 == null) return false;
            return ev1.IsLess(ev2);
        }

        /**
         * Gibt an, ob der erste Wert größer als der zweite Wert ist.
         **/
        public static bool operator >(EnergyValue ev1, EnergyValue ev2)
        {
            if (ev1 == null) return false;
            return !ev1.IsLessOrEqual(ev2);
        }

        /**
         * Zwei EnergyValue-Werte subtrahieren.
         **/
        public static EnergyValue operator -(EnergyValue ev1, EnergyValue ev2)
        {
            if (ev1 == null || ev2 == null) return null;
            // A shared unit is kept; mixed units give kWh: 2 kWh - 500 Wh = 1.5 kWh.
            if (ev1.Unit == ev2.Unit)
            {
                return new EnergyValue(ev1.Value - ev2.Value, ev1.Unit);
            }
            else
            {
                return new EnergyValue(ev1.AsKiloWattHour - ev2.AsKiloWattHour, EnergyUnit.KiloWattHour);
            }
        }

        /**
         * Zwei EnergyValue-Werte addieren..
         **/
        public static EnergyValue operator +(EnergyValue ev1, EnergyValue ev2)
        {
            if (ev1 == null || ev2 == null) return null;
            // 500 Wh + 700 Wh stays 1200 Wh, but 500 Wh + 1 kWh gives 1.5 kWh.
            if (ev1.Unit == ev2.Unit)
            {
                return new EnergyValue(ev1.Value + ev2.Value, ev1.Unit);
            }
            else
            {
                return new EnergyValue(ev1.AsKiloWattHour + ev2.AsKiloWattHour, EnergyUnit.KiloWattHour);
            }
        }

        /**
         * Prüft, ob der Inhalt der beiden Objekte gleich ist.
         **/
        public override bool Equals(Object obj)
        {
            if (!(obj is EnergyValue)) return false;
            // The type test guarantees a non-null EnergyValue, which IsEquals relies on
            // because it has no null test.
            return this.IsEquals((EnergyValue)obj);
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
                // Equals compares across units within a tolerance, so only the NaN state may
                // feed the hash; values that compare equal then share a hash code.
                hash = (hash * (int)0xA5555529) + this.IsNaN.GetHashCode();
                return hash;
            }
        }


        /**
         * Den Inhalt dieses Objektes als String erhalten. (Angabe in Wattstunden).
         **/
        public String ToWattHourString()
        {
            // Formatting follows the current culture's decimal separator.
            return String.Format("{0} Wh", this.AsWattHour);
        }

        /**
         * Den Inhalt dieses Objektes als String erhalten. (Angabe in Kilowattstunden).
         **/
        public String ToKiloWattHourString()
        {
            return String.Format("{0} kWh", this.AsKiloWattHour);
        }

        /**
         * Den Inhalt dieses Oobjektes als String erhalten.
         **/
        public override String ToString()
        {
            String unitString = (this.Unit == EnergyUnit.WattHour ? "Wh" : "kWh");
            return String.Format("{0} {1}", this.Value, unitString);
        }

        /**
         * Gibt an, ob der Inhalt dieser beiden Objekte gleich ist.
         **/
        private bool IsEquals(EnergyValue value)
        {
            if (Double.IsNaN(this.Value) || Double.IsNaN(value.Value))
            {
                // Unlike ==, Double.Equals treats NaN as equal to NaN. So two NaN values are
                // equal, and NaN never equals a number.
                return this.Value.Equals(value.Value);
            }
            double compareValue = value.Value;
            if (this.Unit != value.Unit)
            {
                compareValue = (this.Unit == EnergyUnit.WattHour ? value.AsWattHour : value.AsKiloWattHour);
            }
            return Math.Abs(this.Value - compareValue) <= this.Difference;
        }

        /**
         * Gibt an, ob der Inhalt dieses Objekts kleiner als der Inhalt des zu vergleichenden Objekts ist.
         **/
        private bool IsLess(EnergyValue value)
        {
            if (value == null) return false;
            // Exact comparison in this unit, without the tolerance. Double.CompareTo puts NaN
            // below all numbers.
            return this.Value.CompareTo(this.Unit == EnergyUnit.WattHour ? value.AsWattHour : value.AsKiloWattHour) < 0;
        }

        /**
         * Gibt an, ob der Inhalt dieses Objekts kleiner oder gleich dem Inhalt des zu vergleichenden Objekts ist.
         **/
        private bool IsLessOrEqual(EnergyValue value)
        {
            if (value == null) return false;
            // "< 1" means CompareTo <= 0.
            return this.Value.CompareTo(this.Unit == EnergyUnit.WattHour ? value.AsWattHour : value.AsKiloWattHour) < 1;
        }
    }
}

namespace UnitValues
{
    /**
     * Eine elektrische Leistung in W.
     **/
    public class Watt : PowerValue
    {
        public Watt(double value) : base(value, PowerUnit.Watt)
        {
        }
    }
}

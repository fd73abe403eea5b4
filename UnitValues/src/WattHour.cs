namespace UnitValues
{
    /**
     * Eine elektrische Energie in Wh.
     **/
    public class WattHour : EnergyValue
    {
        public WattHour(double value) : base(value, EnergyUnit.WattHour)
        {
        }
    }
}

namespace UnitValues
{
    /**
     * Eine elektrische Energie in kWh.
     **/
    public class KiloWattHour : EnergyValue
    {
        public KiloWattHour(double value) : base(value, EnergyUnit.KiloWattHour)
        {
        }
    }
}

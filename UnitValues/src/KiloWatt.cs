namespace UnitValues
{
    /**
     * Eine elektrische Leistung in kW.
     **/
    public class KiloWatt : PowerValue
    {
        public KiloWatt(double value) : base(value, PowerUnit.KiloWatt)
        {
        }
    }
}

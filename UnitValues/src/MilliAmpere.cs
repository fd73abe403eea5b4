namespace UnitValues
{
    /**
     * Ein elektrischer Strom in mA.
     **/
    public class MilliAmpere : CurrentValue
    {
        public MilliAmpere(double value) : base(value, CurrentUnit.MilliAmpere)
        {
        }
    }
}

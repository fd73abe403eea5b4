namespace UnitValues
{
    /**
     * Ein elektrischer Strom in A.
     **/
    public class Ampere : CurrentValue
    {
        public Ampere(double value) : base(value, CurrentUnit.Ampere)
        {
        }
    }
}

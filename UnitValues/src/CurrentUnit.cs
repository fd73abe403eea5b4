namespace UnitValues
{
    /**
     * Einheiten für einen elektrischen Strom.
     **/
    public enum CurrentUnit
    {
        /// <summary>
        /// CurrentValue treats any unit value other than MilliAmpere as Ampere.
        /// </summary>
        Ampere = 0,
        MilliAmpere = 1,
    }
}

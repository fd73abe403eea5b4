namespace UnitValues
{
    /**
     * Einheiten für eine elektrische Leistung.
     **/
    public enum PowerUnit
    {
        /// <summary>
        /// Conversions between these two units scale by a factor of 1000.
        /// </summary>
        Watt = 0,
        KiloWatt = 1,
    }
}

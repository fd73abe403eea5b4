namespace UnitValues
{
    /**
     * Einheiten für eine elektrische Energie.
     **/
    public enum EnergyUnit
    {
        /// <summary>
        /// Conversions between these two units scale by a factor of 1000.
        /// </summary>
        WattHour = 0,
        KiloWattHour = 1,
    }
}

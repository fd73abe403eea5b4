namespace UnitValues
{
    /**
     * Einheiten für eine Temperatur.
     **/
    public enum TemperatureUnit
    {
        /// <summary>
        /// This is the only member, so TemperatureValue never converts between units.
        /// </summary>
        DegCelsius = 0,
    }
}

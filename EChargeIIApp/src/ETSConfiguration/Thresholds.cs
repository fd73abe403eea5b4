namespace EChargeIIApp.ETSConfiguration
{
    /// <summary>
    /// Send-on-change thresholds of the ETS common parameters; a value goes out again only when it
    /// moved by more than the threshold of its kind.
    /// </summary>
    public struct Thresholds
    {
        public int CurrentMilliAmpere;
        public int PowerWatt;
        public int EnergyWattHour;
        public float TemperatureKelvin;
    }
}

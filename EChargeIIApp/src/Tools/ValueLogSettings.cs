namespace EChargeIIApp.Tools
{
    /// <summary>
    /// How the values set for one CO are logged; the default logs nothing.
    /// </summary>
    public class ValueLogSettings
    {
        public ValueLogSettings(ValueLogType valueLogType = ValueLogType.None)
        {
            ValueLogType = valueLogType;
        }

        public ValueLogType ValueLogType { get; }
    }
}

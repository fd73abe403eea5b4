/*
 * A TemperatureValue created from a number given in degrees Celsius.
 */
namespace UnitValues
{
    /**
     * Eine Temperatur in °C.
     **/
    public class DegCelsius : TemperatureValue
    {
        public DegCelsius(double value) : base(value, TemperatureUnit.DegCelsius)
        {
        }
    }
}

/*
 * Holds a minimum and maximum warning temperature, set only by one of three constructors.
 */
using UnitValues;

namespace HardwareComponents.ChargePoints
{
    public class TemperatureWarningLimits
    {
        public TemperatureWarningLimits(TemperatureValue min, TemperatureValue max)
        {
            this.Min = min;
            this.Max = max;
        }

        /// <summary>
        /// A single warning temperature makes both bounds equal.
        /// </summary>
        public TemperatureWarningLimits(TemperatureValue warningTemp)
        {
            this.Min = warningTemp;
            this.Max = warningTemp;
        }

        /// <summary>
        /// Min is max minus the offset, so a max of 60 with offset 5 gives 55.
        /// </summary>
        public TemperatureWarningLimits(double minOffset, TemperatureValue max)
        {
            this.Min = max - minOffset;
            this.Max = max;
        }

        public TemperatureValue Min { get; private set; }
        public TemperatureValue Max { get; private set; }
    }
}

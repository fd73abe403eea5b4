/*
 * Picks how a PowerValue is written to KNX: code 0 sends watts (14.056), code 1 sends kilowatts
 * (9.024), and anything else throws ArgumentOutOfRangeException.
 */
using log4net;
using System;
using UnitValues;

namespace EChargeIIApp.Converters
{
    public static class PowerToKnxConverterFactory
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(PowerToKnxConverterFactory).FullName);

        public static PowerValueToKnxValue Build(byte etsPowerDptCode)
        {
            switch (etsPowerDptCode)
            {
                case 0:
                    Logger.Info($"DPT 14.056 detected: send power as 'W'");
                    return new PowerValueToKnx14_056();
                case 1:
                    Logger.Info($"DPT 9.024 detected: send power as 'kW'");
                    return new PowerValueToKnx9_024();

                default:
                    throw new ArgumentOutOfRangeException(nameof(etsPowerDptCode), etsPowerDptCode, null);
            }
        }
    }

    /// <summary>
    /// Both variants return the power as a double in their own unit, with no rounding or range
    /// check. A 2300 W value goes out as 2300 under 14.056 and as 2.3 under 9.024.
    /// </summary>
    public abstract class PowerValueToKnxValue
    {
        public abstract double ToKnxValue(PowerValue value);
    }

    public class PowerValueToKnx14_056 : PowerValueToKnxValue
    {
        public override double ToKnxValue(PowerValue value) => value.AsWatt;
    }

    public class PowerValueToKnx9_024 : PowerValueToKnxValue
    {
        public override double ToKnxValue(PowerValue value) => value.AsKiloWatt;
    }
}

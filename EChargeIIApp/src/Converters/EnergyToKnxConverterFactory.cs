/*
 * Picks how an EnergyValue is written to KNX: code 0 sends kilowatt-hours (13.013), code 1 sends
 * watt-hours (13.010), and any other code throws ArgumentOutOfRangeException. Both converters
 * produce an int.
 */
using log4net;
using System;
using UnitValues;

namespace EChargeIIApp.Converters
{
    public static class EnergyToKnxConverterFactory
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(EnergyToKnxConverterFactory).FullName);

        public static EnergyValueToKnxValue Build(byte etsEnergyDptCode)
        {
            switch (etsEnergyDptCode)
            {
                case 0:
                    Logger.Info($"DPT 13.013 detected: send energy as 'kWh'");
                    return new EnergyValueToKnx13_013();
                case 1:
                    Logger.Info($"DPT 13.010 detected: send energy as 'Wh'");
                    return new EnergyValueToKnx13_010();

                default:
                    throw new ArgumentOutOfRangeException(nameof(etsEnergyDptCode), etsEnergyDptCode, null);
            }
        }
    }

    public abstract class EnergyValueToKnxValue
    {
        public abstract int ToKnxValue(EnergyValue value);
    }

    public class EnergyValueToKnx13_013 : EnergyValueToKnxValue
    {
        /// <summary>
        /// Convert.ToInt32 throws OverflowException beyond the int range, and nothing here catches
        /// it, so the exception reaches the caller. Watt-hours reach that range a thousand times
        /// sooner than kilowatt-hours.
        /// </summary>
        public override int ToKnxValue(EnergyValue value) => Convert.ToInt32(value.AsKiloWattHour);
    }

    public class EnergyValueToKnx13_010 : EnergyValueToKnxValue
    {
        public override int ToKnxValue(EnergyValue value) => Convert.ToInt32(value.AsWattHour);
    }
}

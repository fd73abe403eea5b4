/*
 * Picks how a CurrentValue is written to KNX from a byte code. Code 0 gives ampere (14.019), 1 and
 * 2 give milliampere (7.012 and 9.021), and any other code throws ArgumentOutOfRangeException.
 * Each converter returns an untyped object.
 */
using log4net;
using System;
using UnitValues;

namespace EChargeIIApp.Converters
{
    public static class CurrentToKnxConverterFactory
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(CurrentToKnxConverterFactory).FullName);

        public static CurrentValueToKnxValue Build(byte etsCurrentDptCode)
        {
            switch (etsCurrentDptCode)
            {
                case 0:
                    Logger.Info($"DPT 14.019 detected: send current as 'A'");
                    return new CurrentValueToKnx14_019();
                case 1:
                    Logger.Info($"DPT 7.012 detected: send energy as 'mA'");
                    return new CurrentValueToKnx7_012();
                case 2:
                    Logger.Info($"DPT 9.021 detected: send energy as 'mA'");
                    return new CurrentValueToKnx9_021();

                default:
                    throw new ArgumentOutOfRangeException(nameof(etsCurrentDptCode), etsCurrentDptCode, null);
            }
        }
    }

    /// <summary>
    /// Returns object rather than a number type, so one variant can answer null.
    /// </summary>
    public abstract class CurrentValueToKnxValue
    {
        public abstract object ToKnxValue(CurrentValue value);
    }

    public class CurrentValueToKnx9_021 : CurrentValueToKnxValue
    {
        public override object ToKnxValue(CurrentValue value) => value.AsMilliAmpere;
    }

    public class CurrentValueToKnx7_012 : CurrentValueToKnxValue
    {
        public override object ToKnxValue(CurrentValue value)
        {
            // Convert.ToUInt16 throws OverflowException outside 0 to 65535, and the catch turns
            // that into null. So 70000 mA yields null instead of an exception.
            try { return Convert.ToUInt16(value.AsMilliAmpere); }
            catch (Exception) { return null; }
        }
    }

    public class CurrentValueToKnx14_019 : CurrentValueToKnxValue
    {
        public override object ToKnxValue(CurrentValue value) => value.AsAmpere;
    }
}

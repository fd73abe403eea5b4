/*
 * Builds the converter that turns incoming load-management meter values from KNX into a
 * CurrentValue. Build first picks the converter kind from the meter type, power or current. It
 * then maps the DPT byte code to the unit that converter is built with. Any unmatched meter type
 * or code throws ArgumentOutOfRangeException, and each accepted choice is logged at info level.
 */
using log4net;
using System;
using EChargeIIApp.ETSConfiguration;
using UnitValues;
#pragma warning disable 1573

namespace EChargeIIApp.Converters
{
    public static class CurrentPowerConverterFactory
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(CurrentPowerConverterFactory).FullName);
        /// <summary>
        /// Power meters get a converter that wraps the number in a PowerValue before building a
        /// CurrentValue, while current meters get one that builds the CurrentValue directly.
        /// </summary>
        public static KnxValueToCurrentValue Build(EtsConfiguration.DlmMeterType etsDlmMeterType, byte etsDlmMeterTypeDptCode)
        {
            switch (etsDlmMeterType)
            {
                case EtsConfiguration.DlmMeterType.DlmMtPower:
                    Logger.Info($"DLM value inputs configured as power");
                    return new KnxPowerValueToCurrentValue(GetPowerUnitFromDptCode(etsDlmMeterTypeDptCode));

                case EtsConfiguration.DlmMeterType.DlmMtCurrent:
                    Logger.Info($"DLM value inputs configured as current");
                    return new KnxCurrentValueToCurrentValue(GetCurrentUnitFromDptCode(etsDlmMeterTypeDptCode));

                default:
                    throw new ArgumentOutOfRangeException(nameof(etsDlmMeterType), etsDlmMeterType, null);
            }
        }

        private static CurrentUnit GetCurrentUnitFromDptCode(byte etsDlmMeterTypeDptCode)
        {
            // Casting a byte to an enum never fails, so an unknown byte is only rejected by the
            // default branch below.
            var dpt = (EtsConfiguration.LoadManagementCurrentDptCode)etsDlmMeterTypeDptCode;
            switch (dpt)
            {
                // Codes 7.012 and 9.021 both map to milliampere and so yield the same converter;
                // only 14.019 selects ampere.
                case EtsConfiguration.LoadManagementCurrentDptCode.Dpt7_012:
                    Logger.Info($"DPT 7.012 detected: interpret as 'mA'");
                    return CurrentUnit.MilliAmpere;

                case EtsConfiguration.LoadManagementCurrentDptCode.Dpt9_021:
                    Logger.Info($"DPT 9.021 detected: interpret as 'mA'");
                    return CurrentUnit.MilliAmpere;

                case EtsConfiguration.LoadManagementCurrentDptCode.Dpt14_019:
                    Logger.Info($"DPT 14.019 detected: interpret as 'A'");
                    return CurrentUnit.Ampere;

                default:
                    throw new ArgumentOutOfRangeException(nameof(etsDlmMeterTypeDptCode), etsDlmMeterTypeDptCode, null);
            }
        }

        private static PowerUnit GetPowerUnitFromDptCode(byte etsDlmMeterTypeDptCode)
        {
            // Same rule as for current: 9.024 selects kilowatt, 14.056 selects watt, and any other
            // byte falls through to the throw.
            var dpt = (EtsConfiguration.LoadManagementPowerDptCode)etsDlmMeterTypeDptCode;

            switch (dpt)
            {
                case EtsConfiguration.LoadManagementPowerDptCode.Dpt9_024:
                    Logger.Info($"DPT 9.024 detected: interpret as 'kW'");
                    return PowerUnit.KiloWatt;

                case EtsConfiguration.LoadManagementPowerDptCode.Dpt14_056:
                    Logger.Info($"DPT 14.056 detected: interpret as 'W'");
                    return PowerUnit.Watt;

                default:
                    throw new ArgumentOutOfRangeException(nameof(etsDlmMeterTypeDptCode), etsDlmMeterTypeDptCode, null);
            }
        }
    }
}

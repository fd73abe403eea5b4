/*
 * Assigns uint numbers to the objects of a charge point, of dynamic load management and of the
 * gateway. It also groups the error handlers of the gateway and of the charge points. The ranges
 * do not overlap: gateway objects sit at 1 to 9, load management at 10 to 20, and charge point
 * objects at 50 to 99.
 */
using ErrorHandler;
using ErrorHandler.Events;
using ErrorHandler.Interfaces;
using EChargeIIApp.ETSConfiguration;
using System.IO.Ports;

namespace EChargeIIApp
{
    /// <summary>
    /// Control members take commands and Status members report values.
    /// IChargePointManager.GetChargePointForCo returns a member of this enum for a raw uint object
    /// number.
    /// </summary>
    public enum CoChargePoint : uint
    {
        CoStatusChargePointState = 50,
        CoStatusElectricVehicleConnected = 51,
        CoStatusElectricVehicleCharging = 52,
        CoStatusChargingCompleted = 53,
        CoControlStartStopLoading = 54,
        CoControlChargingInterruption = 55,
        CoStatusChargingInterruption = 56,
        // 57 reserved
        // 58 reserved
        CoControlUnlockPlug = 59,
        CoControlChargeCurrentSetpoint = 60,
        CoStatusChargeCurrentSetpoint = 61,
        CoStatusChargeCurrentSum = 62,
        CoStatusChargeCurrentL1 = 63,
        CoStatusChargeCurrentL2 = 64,
        CoStatusChargeCurrentL3 = 65,
        CoStatusChargePowerSum = 66,
        CoStatusChargePowerL1 = 67,
        CoStatusChargePowerL2 = 68,
        CoStatusChargePowerL3 = 69,
        CoStatusChargeEnergySum = 70,
        CoStatusChargeEnergyL1 = 71,
        CoStatusChargeEnergyL2 = 72,
        CoStatusChargeEnergyL3 = 73,
        CoStatusChargeEnergyLastCharge = 74,
        CoStatusChargeEnergyTotal = 75,
        CoStatusChargeStartTime = 76,
        CoStatusChargeEndTime = 77,
        CoStatusChargeDuration = 78,
        CoStatusElectricVehicleId = 79,
        CoStatusChargePointSerialNumber = 80,
        CoStatusChargePointFirmwareVersion = 81,
        CoStatusInternalTemperature = 82,
        CoStatusTemperatureAlert = 83,
        CoStatusRFIDTag = 84,
        // 85 reserved
        // 86 reserved
        // 87 reserved
        // 88 reserved
        // 89 reserved
        // 90 reserved
        // 91 reserved
        // 92 reserved
        // 93 reserved
        CoStatusErrorActive = 94,
        CoStatusLastErrorMessage = 95,
        CoStatusErrorMessage1 = 96,
        CoStatusErrorMessage2 = 97,
        CoStatusErrorMessage3 = 98,
        CoStatusErrorMessage4 = 99,
    }

    /// <summary>
    /// Three per-phase current or power inputs sit at 10 to 12 and a further control at 13. Numbers
    /// 14 to 19 are left unused before 20.
    /// </summary>
    public enum CoDynamicLoadManagement : uint
    {
        CoControlCurrentPowerL1 = 10,
        CoControlCurrentPowerL2 = 11,
        CoControlCurrentPowerL3 = 12,
        CoControlActivePeakConsumptionDevice = 13,

        CoControlSmartMeterMonitoring = 20
    }

    public enum CoGateway : uint
    {
        CoControlDistributionSystemOperatorInterruption = 1,
        CoStatusDistributionSystemOperatorInterruption = 2,
        // 0 / 3 / 4 / 5 / 6 / 7 => reserved
        CoStatusGatewayErrorActive = 8,
        CoStatusGatewayLastErrorMessage = 9,
    }

    /// <summary>
    /// A value type holding one gateway handler and an array of charge point handlers. Copying it
    /// copies the array reference, not the array, so both copies share the same charge point
    /// handlers.
    /// </summary>
    public struct EChargeIIErrorHandlers
    {
        public IErrorHandlerGateway Gateway;
        public IErrorHandlerChargePoint[] ChargePoints;
    }
}

/*
 * Fluent builder contract: each With call returns the factory so settings can be chained, and
 * Build returns the configured load management.
 */
using System;
using HardwareComponents;
using UnitValues;

namespace DLM.Interfaces
{
    /// <summary>
    /// The enum values equal the phase count, so casting to int gives 1 or 3.
    /// </summary>
    public enum SmartMeterPhases
    {
        One = 1,
        Three = 3
    }

    public interface IDynamicLoadManagementFactory
    {
        IDynamicLoadManagementFactory WithNumPhases(SmartMeterPhases numUsedPhases);
        IDynamicLoadManagementFactory WithFuse(CurrentValue protectionPathFuse);
        IDynamicLoadManagementFactory WithLoadReserve(CurrentValue loadReserve);
        IDynamicLoadManagementFactory WithMonitoringTimeout(TimeSpan timeout);
        IDynamicLoadManagementFactory WithChargingCurrentLimits(uint slot, CurrentLimits limits);
        IDynamicLoadManagementFactory WithPrioritizedChargePoint(uint slot);
        IDynamicLoadManagementFactory WithTimeScalingRatio(double ratio);

        IDynamicLoadManagement Build();
    }
}

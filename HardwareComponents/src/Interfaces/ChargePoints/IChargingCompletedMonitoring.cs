/*
 * Watches a charging session for completion. Callers feed it current readings and car connection
 * changes and set its monitoring state, and it reports through ChargingCompletedStateChanged.
 */
using System;
using HardwareComponents.ChargePoints;
using HardwareComponents.Events.ChargePoints;

namespace HardwareComponents.Interfaces.ChargePoints
{
    public interface IChargingCompletedMonitoring : IDisposable
    {
        event EventHandler<ChargingCompletedStateEventArgs>
            ChargingCompletedStateChanged;
        void UpdateCurrentValue(UnitValues.CurrentValue currentValue);
        void UpdateCarConnection(CarConnection carConnection);
        void SetMonitoringState(MonitoringOperatingState monitoringOperatingState);
    }
}

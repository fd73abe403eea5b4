/*
 * Heartbeat monitoring contract: configure the timeout, start monitoring, then report heartbeats
 * to keep the meter marked alive.
 */
using System;
using DLM.Events;

namespace DLM.Interfaces
{
    public interface ISmartMeterMonitoring : IDisposable
    {
        event EventHandler<SmartMeterLifeStateEventArgs> SmartMeterLifeStateChanged;

        void Configure(TimeSpan timeout);
        void StartMonitoring();
        void NotifyHeartbeat();
    }
}

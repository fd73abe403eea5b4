using System;
using LoadManagement.Events;

namespace LoadManagement.Interfaces
{
    public interface ISmartMeterMonitoring : IDisposable
    {
        /// <summary>
        /// Allows to configure the component using custom settings.
        /// </summary>
        void Configure(TimeSpan timeout);


        /// <summary>
        /// Starts the timer for life monitoring.
        /// </summary>
        void StartMonitoring();


        /// <summary>
        /// Needs to be called every time when a new smartmeter reading was received.
        /// </summary>
        void NotifyHeartbeat();


        /// <summary>
        /// Reports liveness; heartbeats must keep arriving within the configured timeout once
        /// monitoring has started.
        /// </summary>
        event EventHandler<SmartMeterLifeStateEventArgs> SmartMeterLifeStateChanged;
    }
}

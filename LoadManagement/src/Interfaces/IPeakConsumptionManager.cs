using System;
using LoadManagement.Events;

namespace LoadManagement.Interfaces
{
    /// <summary>
    /// This interface defines methods that are required for coordination of all components that are required
    /// for management of peak consuming chargepoints.
    /// </summary>
    public interface IPeakConsumptionManager : IDisposable
    {
        void Configure(TimeSpan lockTime);
        void SignalPeakConsumerActivity();
        /// <summary>
        /// Counterpart of the state machine's reading signal, which starts the release timeout once
        /// no peak consumer is active.
        /// </summary>
        void SignalSmartMeterReading();

        event EventHandler<PeakConsumerActivityEventArgs> PeakConsumerActivityChanged;
    }
}

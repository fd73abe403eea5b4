/*
 * Contract configured with a lock time; it takes peak consumer and smart meter reading signals and
 * reports activity changes.
 */
using System;
using DLM.Events;

namespace DLM.Interfaces
{
    public interface IPeakConsumptionManager : IDisposable
    {
        void Configure(TimeSpan lockTime);
        void SignalPeakConsumerActivity();
        void SignalSmartMeterReading();

        event EventHandler<PeakConsumerActivityEventArgs> PeakConsumerActivityChanged;
    }
}

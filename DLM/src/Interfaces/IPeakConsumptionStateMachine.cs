/*
 * State machine contract fed by smart meter readings and lock changes, reporting peak consumer
 * activity.
 */
using System;
using DLM.Events;

namespace DLM.Interfaces
{
    public interface IPeakConsumptionStateMachine
    {
        void SignalSmartMeterReading();
        void PeakConsumerLockChanged(bool isLockActive);

        event EventHandler<PeakConsumerActivityEventArgs> PeakConsumerActivityChanged;
    }
}

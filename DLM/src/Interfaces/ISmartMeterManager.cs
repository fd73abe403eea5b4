/*
 * Contract implemented by SmartMeterManager: Configure before Start, then readings and charge
 * point sums yield available base current and life state events.
 */
using System;
using DLM.Events;
using UnitValues;

namespace DLM.Interfaces
{
    public interface ISmartMeterManager : IDisposable
    {
        event EventHandler<AvailableBaseCurrentEventArgs> AvailableBaseCurrentChanged;
        event EventHandler<SmartMeterLifeStateEventArgs> SmartMeterLifeStateChanged;

        /// <summary>
        /// In SmartMeterManager the timeout goes to monitoring, and the fuse and load reserve go to
        /// the AvailableCurrentCalculator constructor.
        /// </summary>
        void Configure(SmartMeterPhases numUsedPhases, TimeSpan timeout, CurrentValue protectionPathFuse, CurrentValue loadReserve);
        void Start();
        void CurrentValueChanged(SmartMeterReading value);
        void UpdateChargePointsCurrentSum(CurrentValue currentSum, ActiveChargePoints contributingChargePoints);
    }
}

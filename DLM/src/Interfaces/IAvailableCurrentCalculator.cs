/*
 * Contract for the calculator SmartMeterManager feeds with charge point current sums and
 * worst-phase currents, announcing the resulting available base current.
 */
using System;
using DLM.Events;
using UnitValues;

namespace DLM.Interfaces
{
    public interface IAvailableCurrentCalculator
    {
        void UpdateChargePointsCurrentSum(CurrentValue currentSum, ActiveChargePoints contributingChargePoints);
        void Calculate(CurrentValue worstPhase);

        event EventHandler<AvailableBaseCurrentEventArgs> AvailableBaseCurrentChanged;
    }
}

/*
 * Contract that turns the worst phase current, together with the charge points' current sum, into
 * an available base current announced through AvailableBaseCurrentChanged.
 */
using System;
using LoadManagement.Events;
using UnitValues;

namespace LoadManagement.Interfaces
{
    public interface IAvailableCurrentCalculator
    {
        void UpdateChargePointsCurrentSum(CurrentValue currentSum, ActiveChargePoints contributingChargePoints);

        void Calculate(CurrentValue worstPhase);

        event EventHandler<AvailableBaseCurrentEventArgs> AvailableBaseCurrentChanged;
    }
}

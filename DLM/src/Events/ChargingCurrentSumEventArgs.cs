/*
 * Immutable event payload pairing a summed charging current with the charge points that
 * contributed to it.
 */
using System;
using UnitValues;

namespace DLM.Events
{
    public class ChargingCurrentSumEventArgs : EventArgs
    {
        public ChargingCurrentSumEventArgs(CurrentValue value, ActiveChargePoints contributingChargePoints)
        {
            Value = value;
            ContributingChargePoints = contributingChargePoints;
        }

        public CurrentValue Value { get; }
        public ActiveChargePoints ContributingChargePoints { get; }

        /// <summary>
        /// Renders the sum followed by its contributors in parentheses, using each type's own
        /// ToString.
        /// </summary>
        public override string ToString()
        {
            return $"{Value} ({ContributingChargePoints})";
        }
    }
}

/*
 * Event payload pairing a summed charging current with the ActiveChargePoints that contributed to
 * it; both are set once in the constructor and are read-only.
 */
using System;
using UnitValues;

namespace LoadManagement.Events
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

        /// <inheritdoc />
        public override string ToString()
        {
            // Renders the sum followed by the contributing charge points in parentheses, each
            // using its own ToString.
            return $"{Value} ({ContributingChargePoints})";
        }
    }
}

using HardwareComponents.ChargePoints;
using System;

namespace HardwareComponents.Events.ChargePoints
{
    /// <summary>
    /// Event argument when an status update from the ChargingCompleted is received, and there is a state different from the previous one.
    /// </summary>
    /// <seealso cref="System.EventArgs" />
    public class ChargingCompletedStateEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ChargingCompletedStateEventArgs"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        public ChargingCompletedStateEventArgs(ChargingCompletedState value)
        {
            // The value is only the new state; the previous one is not carried, though the event
            // fires only on a change.
            Value = value;
        }
        /// <summary>
        /// Gets the value.
        /// </summary>
        public ChargingCompletedState Value { get; }
    }
}

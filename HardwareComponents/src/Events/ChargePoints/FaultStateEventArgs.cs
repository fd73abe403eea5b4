using HardwareComponents.ChargePoints;
using System;

namespace HardwareComponents.Events.ChargePoints
{
    /// <summary>
    /// Event argument when an status update from the Fault is received, and there is a state different from the previous one.
    /// </summary>
    /// <seealso cref="System.EventArgs" />
    public class FaultStateEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FaultStateEventArgs"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        public FaultStateEventArgs(FaultState value)
        {
            // Only the new fault state is carried, so listeners that need the transition must
            // remember the old one themselves.
            Value = value;
        }
        /// <summary>
        /// Gets the value.
        /// </summary>
        public FaultState Value { get; }
    }
}

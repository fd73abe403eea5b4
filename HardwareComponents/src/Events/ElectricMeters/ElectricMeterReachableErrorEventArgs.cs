using System;

namespace HardwareComponents.Events.ElectricMeters
{
    /// <summary>
    /// This class groups the information provided aas event argument when there is a change in the reachable error state.
    /// </summary>
    /// <seealso cref="System.EventArgs" />
    public class ElectricMeterReachableErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ElectricMeterReachableErrorEventArgs"/> class.
        /// </summary>
        /// <param name="isActive">if unreachable error is active.</param>
        public ElectricMeterReachableErrorEventArgs(bool isActive)
        {
            // True means the meter has become unreachable and false means it is reachable again;
            // no meter identifier is included.
            IsActive = isActive;
        }
        /// <summary>
        /// Gets a value indicating whether this instance is active.
        /// </summary>
        public bool IsActive { get; }
    }
}

using System;

namespace HardwareComponents.Events.ElectricMeters
{
    /// <summary>
    /// This class groups the information provided aas event argument when there is a change in the error state.
    /// </summary>
    /// <seealso cref="System.EventArgs" />
    public class ElectricMeterErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ElectricMeterErrorEventArgs"/> class.
        /// </summary>
        /// <param name="isActive">if set to <c>true</c> [is active].</param>
        public ElectricMeterErrorEventArgs(bool isActive)
        {
            // The event carries only the new state and no meter identifier, so a listener must
            // know the sender from the event source.
            IsActive = isActive;
        }
        /// <summary>
        /// Gets a value indicating whether this instance is active.
        /// </summary>
        public bool IsActive { get; }
    }
}

using System;

namespace HardwareComponents.Events.ElectricMeters
{
    /// <summary>
    /// This class groups the information provided aas event argument when there is a change in the communications error state.
    /// </summary>
    /// <seealso cref="System.EventArgs" />
    public class ElectricMeterCommErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ElectricMeterCommErrorEventArgs"/> class.
        /// </summary>
        /// <param name="isActive">if set to <c>true</c> [is active].</param>
        /// <param name="identifier">Identifier of the electric meter with communications error</param>
        public ElectricMeterCommErrorEventArgs(bool isActive, ushort identifier)
        {
            // The identifier tells listeners which meter changed, since a single handler may serve
            // several meters.
            IsActive = isActive;
            Identifier = identifier;
        }
        /// <summary>
        /// Gets a value indicating whether this instance is active.
        /// </summary>
        public bool IsActive { get; }
        /// <summary>
        /// Gets the identifier.
        /// </summary>
        public ushort Identifier { get; }
    }
}

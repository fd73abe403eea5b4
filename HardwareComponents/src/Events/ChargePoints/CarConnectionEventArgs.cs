using HardwareComponents.ChargePoints;
using System;

namespace HardwareComponents.Events.ChargePoints
{
    /// <summary>
    /// Event argument when an status update from the CarConnection is received, and there is a state different from the previous one.
    /// </summary>
    /// <seealso cref="System.EventArgs" />
    public class CarConnectionEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CarConnectionEventArgs"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        public CarConnectionEventArgs(CarConnection value)
        {
            // The raw state is kept so listeners can tell apart states that IsConnected folds
            // together.
            Value = value;
        }
        /// <summary>
        /// Gets the value.
        /// </summary>
        public CarConnection Value { get; }
        /// <summary>
        /// Gets a value indicating whether this instance is connected.
        /// </summary>
        public bool IsConnected => Value == CarConnection.Connected;
    }
}

using System;

namespace HardwareComponents.Events.ChargePoints
{
    /// <summary>
    /// Event argument when an status update from the CarID is received, and there is a state different from the previous one.
    /// </summary>
    /// <seealso cref="System.EventArgs" />
    public class CarIDEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CarIDEventArgs"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        public CarIDEventArgs(string value)
        {
            // The string is stored as given, with no null or empty check, so listeners must handle
            // both.
            Value = value;
        }
        /// <summary>
        /// Gets the value.
        /// </summary>
        public string Value { get; }
    }
}

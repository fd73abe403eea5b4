using System;

namespace HardwareComponents.Events.ChargePoints
{
    /// <summary>
    /// Event argument when an status update from the contactor is received, and there is a state different from the previous one.
    /// </summary>
    /// <seealso cref="System.EventArgs" />
    public class ContactorEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ContactorEventArgs"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        public ContactorEventArgs(ContactorState value)
        {
            // The contactor state is raised only when it differs from the last update received.
            Value = value;
        }
        /// <summary>
        /// Gets the value.
        /// </summary>
        public ContactorState Value { get; }
    }
}

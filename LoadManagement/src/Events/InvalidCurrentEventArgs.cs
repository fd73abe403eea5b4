using System;

namespace LoadManagement.Events
{
    /// <summary>
    /// Expresses valid/invalid state of current reading.
    /// </summary>
    public class InvalidCurrentEventArgs : EventArgs
    {
        /// <summary>
        /// A public field that handlers can change after it is raised.
        /// </summary>
        public CurrentReadingState Value;

        public InvalidCurrentEventArgs(CurrentReadingState value)
        {
            Value = value;
        }

        /// <summary>
        /// Determines if the current reading state is invalid.
        /// </summary>
        /// <returns>Is current state invalid or not.</returns>
        public bool IsInvalid()
        {
            // Any state other than Invalid counts as valid.
            return Value == CurrentReadingState.Invalid;
        }
    }
}

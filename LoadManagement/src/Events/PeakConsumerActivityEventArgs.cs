using System;

namespace LoadManagement.Events
{
    /// <inheritdoc />
    public class PeakConsumerActivityEventArgs : EventArgs
    {
        public PeakConsumerActivity Value;

        public PeakConsumerActivityEventArgs(PeakConsumerActivity value)
        {
            Value = value;
        }

        /// <summary>
        /// Determines if the peak activity is active.
        /// </summary>
        /// <returns>Is peak activity active or not.</returns>
        public bool IsActive()
        {
            // Only Active is true; Inactive gives false.
            return Value == PeakConsumerActivity.Active;
        }
    }
}

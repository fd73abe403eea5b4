using System;

namespace LoadManagement.Events
{
    /// <inheritdoc />
    public class SmartMeterLifeStateEventArgs : EventArgs
    {
        public SmartMeterState Value;

        public SmartMeterLifeStateEventArgs(SmartMeterState value)
        {
            Value = value;
        }

        /// <summary>
        /// Determines if the smartmeter is dead.
        /// </summary>
        /// <returns>Is smartmeter dead or not? True if dead.</returns>
        public bool IsDead()
        {
            // Only Dead is true.
            return Value == SmartMeterState.Dead;
        }
    }
}

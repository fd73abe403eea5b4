/*
 * Defines dead and alive smart meter states and the payload SmartMeterMonitoring raises when the
 * state changes, with IsDead as a shortcut test.
 */
using System;

namespace DLM.Events
{
    public enum SmartMeterState
    {
        Dead,
        Alive
    }

    public class SmartMeterLifeStateEventArgs : EventArgs
    {
        public SmartMeterState Value;
        public SmartMeterLifeStateEventArgs(SmartMeterState value)
        {
            Value = value;
        }

        public bool IsDead()
        {
            return Value == SmartMeterState.Dead;
        }
    }
}

/*
 * Defines valid and invalid current reading states and a payload carrying one, with IsInvalid as a
 * shortcut test for the Invalid state.
 */
using System;

namespace DLM.Events
{
    public enum CurrentReadingState
    {
        Invalid,
        Valid
    }

    public class InvalidCurrentEventArgs : EventArgs
    {
        public CurrentReadingState Value;

        public InvalidCurrentEventArgs(CurrentReadingState value)
        {
            Value = value;
        }

        public bool IsInvalid()
        {
            return Value == CurrentReadingState.Invalid;
        }
    }
}

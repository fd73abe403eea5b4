/*
 * Event data carrying the latest error text for LastErrorChanged subscribers.
 */
using System;

namespace ErrorHandler.Events
{
    public class LastErrorEventArgs : EventArgs
    {
        public LastErrorEventArgs(String value)
        {
            Value = value;
        }

        public String Value { get; }
    }
}

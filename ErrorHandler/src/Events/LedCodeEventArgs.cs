/*
 * Event data carrying the new LED code for LedCodeChanged subscribers.
 */
using System;

namespace ErrorHandler.Events
{
    public class LedCodeEventArgs : EventArgs
    {
        public LedCodeEventArgs(Int32 code)
        {
            Code = code;
        }

        public Int32 Code { get; }
    }
}

/*
 * Event data saying whether an error is active, optionally with the hash of that error; the hash
 * defaults to null.
 */
using System;

namespace ErrorHandler.Events
{
    public class ErrorCurrentlyActiveEventArgs : EventArgs
    {
        public ErrorCurrentlyActiveEventArgs(Boolean isActive, ErrorHasher.ErrorHash? errorHash = default)
        {
            IsActive = isActive;
            ErrorHash = errorHash;
        }

        public Boolean IsActive { get; }

        public ErrorHasher.ErrorHash? ErrorHash { get; }
    }
}

/*
 * Takes real clock time since Reset or construction, but reads the clock only in Increment, so
 * IsExpired answers for the last Increment and not for the current moment.
 */
using System;

namespace Schedulers
{
    /// <inheritdoc />
    public class DiscreteTimer : IDiscreteTimer
    {
        private DateTime _start = DateTime.UtcNow;
        private TimeSpan _elapsed = TimeSpan.Zero;

        public DiscreteTimer(TimeSpan expirationTimeSpan)
        {
            ExpirationTimeSpan = expirationTimeSpan;
        }

        public TimeSpan ExpirationTimeSpan { get; set; }

        public void Increment()
        {
            _elapsed = DateTime.UtcNow - _start;
        }

        public void Reset()
        {
            _start = DateTime.UtcNow;
            _elapsed = TimeSpan.Zero;
        }

        /// <summary>
        /// Before any Increment, _elapsed is zero, so a timer with a zero ExpirationTimeSpan
        /// already counts as expired.
        /// </summary>
        public bool IsExpired() => _elapsed >= ExpirationTimeSpan;
    }
}

using System;

namespace Schedulers
{
    /// <summary>
    /// Zeitgeber, der nur bei Increment() weiterläuft: IsExpired() sagt, ob beim letzten
    /// Increment seit Reset() mindestens ExpirationTimeSpan vergangen war.
    /// </summary>
    public interface IDiscreteTimer
    {
        TimeSpan ExpirationTimeSpan { get; set; }
        void Increment();
        void Reset();
        bool IsExpired();
    }
}

using System.ComponentModel;
using System.Timers;

namespace Timers
{
    /// <summary>
    /// ITimer interface is a stub class that you can replace with a mock class for testing.
    /// Interface compatible with .NET System.Timers.Timer class.
    /// </summary>
    public interface ITimer
    {
        /// <summary>
        /// The handler receives the sender and ElapsedEventArgs, matching what SyncInvoke casts its
        /// args to.
        /// </summary>
        event ElapsedEventHandler Elapsed;
        double Interval { get; set; }
        bool AutoReset { get; set; }
        bool Enabled { get; set; }
        ISynchronizeInvoke SynchronizingObject { get; set; }

        /// <summary>
        /// Lets owners release the timer through the interface.
        /// </summary>
        void Dispose();
        void Start();
        void Stop();
    }
}

using System.ComponentModel;
using System.Timers;

namespace Timers
{
    /// <summary>
    /// Class is a wrapper for .NET System.Timers.Timer.
    /// It is useful for unit testing by replacing with mock class for unit testing.
    /// </summary>
    public class Timer : System.Timers.Timer, ITimer
    {
        /// <summary>
        /// Interface ITimer.Elapsed property
        /// </summary>
        event ElapsedEventHandler ITimer.Elapsed
        {
            // Explicit implementation forwards to the base event, so handlers added via ITimer are
            // the ones the real timer raises.
            add { base.Elapsed += value; }
            remove { base.Elapsed -= value; }
        }

        /// <summary>
        /// Interface ITimer.Interval property
        /// </summary>
        double ITimer.Interval
        {
            get { return base.Interval; }
            set { base.Interval = value; }
        }

        /// <summary>
        /// Interface ITimer.AutoReset property
        /// </summary>
        bool ITimer.AutoReset
        {
            get { return base.AutoReset; }
            set { base.AutoReset = value; }
        }

        /// <summary>
        /// Interface ITimer.Enabled property
        /// </summary>
        bool ITimer.Enabled
        {
            get { return base.Enabled; }
            set { base.Enabled = value; }
        }

        /// <summary>
        /// Interface ITimer.SynchronizingObject property
        /// </summary>
        ISynchronizeInvoke ITimer.SynchronizingObject
        {
            // Setting a SyncInvoke here makes ticks run synchronously with overrun skipping; null
            // restores plain thread-pool callbacks.
            get { return base.SynchronizingObject; }
            set { base.SynchronizingObject = value; }
        }

        /// <summary>
        /// Interface ITimer.Start()
        /// </summary>
        void ITimer.Start()
        {
            // Same as setting Enabled to true.
            base.Start();
        }

        /// <summary>
        /// Interface ITimer.Stop()
        /// </summary>
        void ITimer.Stop()
        {
            // Same as setting Enabled to false; a tick already running may still complete.
            base.Stop();
        }
    }
}

using System;
using System.ComponentModel;
using System.Threading;
using System.Timers;
using log4net;

namespace EChargeIIApp
{
    /// <summary>
    /// Used as a System.Timers.Timer SynchronizingObject: each elapsed tick runs on the calling
    /// thread, and a tick that arrives while the previous one still holds the lock is skipped and
    /// logged instead of run concurrently.
    /// </summary>
    public class SyncInvoke : ISynchronizeInvoke
    {
        private readonly ILog Logger;
        private readonly object _lock = new object();

        public SyncInvoke(ILog logger)
        {
            Logger = logger;
        }

        /// <summary>
        /// Always true, so the timer routes every tick through BeginInvoke.
        /// </summary>
        public bool InvokeRequired { get { return true; } }

        /// <summary>
        /// ISynchronizeInvoke.BeginInvoke(Delegate, object[])
        /// </summary>
        /// <param name="method"> method to execute </param>
        /// <param name="args"> method arguments </param>
        /// <returns> always null </returns>
        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            bool lockTaken = false;
            try
            {
                // Non-blocking attempt; waiting here would queue overlapping ticks instead of
                // dropping them.
                Monitor.TryEnter(_lock, ref lockTaken);
                if (lockTaken == true)
                {
                    ((ElapsedEventHandler)method).Invoke(args[0], (ElapsedEventArgs)args[1]);
                    // Callers get no IAsyncResult, so EndInvoke is never needed for timer ticks.
                    return null;
                }
                else
                {
                    // ReflectedType can be null, in which case the name starts with ".".
                    string methodName = method.Method.ReflectedType?.FullName + "." + method.Method.Name;
                    Logger.Error("CyclicTimer overrun. Can't Execute $" + methodName + ".");
                    return null;
                }
            }
            finally
            {
                // Exit only when the lock was acquired; exiting an unowned monitor throws
                // SynchronizationLockException.
                if (lockTaken == true)
                    Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// ISynchronizeInvoke.EndInvoke(IAsyncResult) is not implemented.
        /// </summary>
        /// <param name="result"> returns value </param>
        /// <exception cref="System.NotImplementedException"> not implemented. </exception>
        public object EndInvoke(IAsyncResult result)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// ISynchronizeInvoke.Invoke(Delegate, object[]) is not implemented. 
        /// </summary>
        /// <param name="method"> method to execute </param>
        /// <param name="args"> method arguments </param>
        /// <exception cref="System.NotImplementedException"> not implemented. </exception>
        public object Invoke(Delegate method, object[] args)
        {
            throw new System.NotImplementedException();
        }
    }
}

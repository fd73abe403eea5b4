/*
 * Runs cyclic and one-off actions on one background thread. Under _lock, Run takes a queued DoOnce
 * action first, else the earliest due prio job, else the earliest due normal job. It runs that
 * action outside _lock and waits on _wake for up to Interval when nothing is due. AddJob, DoOnce
 * and Stop set _wake, so the thread reacts without waiting out a full Interval. Stop clears
 * _thread, which tells Run to leave its loop. Start resets every due time, so all jobs run right
 * after a start.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace Schedulers
{
    /// <inheritdoc />
    public class Scheduler : IScheduler
    {
        private class Job
        {
            public Action Action;
            public TimeSpan Period;
            /// <summary>
            /// Run sets this to the time the job was picked plus Period, so periods count from the
            /// start of a run. A job that overran is due again at once, but it runs only once and
            /// does not catch up on missed runs.
            /// </summary>
            public DateTime Due;
        }

        private readonly ILog _logger;
        private readonly string _name;
        private readonly object _lock = new object();
        // Es läuft immer nur eine Aufgabe, auch wenn DoOnce im gestoppten Zustand im Aufrufer läuft.
        private readonly object _execLock = new object();
        private readonly List<Job> _jobs = new List<Job>();
        private readonly List<Job> _prioJobs = new List<Job>();
        private readonly Queue<(Action, TaskCompletionSource<bool>)> _once = new Queue<(Action, TaskCompletionSource<bool>)>();
        /// <summary>
        /// Auto-reset: a Set made while the thread is busy is kept, so the next WaitOne returns at
        /// once.
        /// </summary>
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private Thread _thread;
        private bool _disposed;

        public Scheduler(params uint[] slots)
        {
            _name = "Scheduler[" + string.Join("-", slots) + "]";
            _logger = LogManager.GetLogger(GetType().FullName + "[" + string.Join("-", slots) + "]: ");
        }

        public TimeSpan Interval { get; set; } = TimeSpan.FromMilliseconds(100);

        public void Add(Action action, TimeSpan period) => AddJob(_jobs, action, period);

        public void AddPrio(Action action, TimeSpan period) => AddJob(_prioJobs, action, period);

        private void AddJob(List<Job> list, Action action, TimeSpan period)
        {
            lock (_lock)
            {
                list.Add(new Job { Action = action, Period = period, Due = DateTime.UtcNow });
            }
            _wake.Set();
        }

        public Task DoOnce(Action action)
        {
            // Continuations run asynchronously, so code awaiting the task does not go on while the
            // scheduler thread still holds _execLock.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_lock)
            {
                // The check and the enqueue share one lock with Stop, so a queued action is never
                // lost: if Stop follows, the drain loop in Run still executes it.
                if (_thread != null)
                {
                    _once.Enqueue((action, tcs));
                    _wake.Set();
                    return tcs.Task;
                }
            }
            Execute(action, tcs);
            return tcs.Task;
        }

        public void Start()
        {
            lock (_lock)
            {
                // A second Start while the thread is running, or any Start after Dispose, does
                // nothing.
                if (_thread != null || _disposed) return;
                var now = DateTime.UtcNow;
                foreach (var job in _jobs) job.Due = now;
                foreach (var job in _prioJobs) job.Due = now;
                _thread = new Thread(Run) { IsBackground = true, Name = _name };
                _thread.Start();
            }
        }

        public void Stop()
        {
            Thread thread;
            lock (_lock)
            {
                thread = _thread;
                _thread = null;
            }
            if (thread == null) return;
            _wake.Set();
            // Stop aus einer Aufgabe heraus (z. B. bei Verbindungsverlust) wartet nicht auf sich selbst.
            if (thread != Thread.CurrentThread) thread.Join();
        }

        private void Run()
        {
            var me = Thread.CurrentThread;
            while (true)
            {
                Action action = null;
                TaskCompletionSource<bool> tcs = null;
                lock (_lock)
                {
                    // Stop sets _thread to null, and a later Start sets it to a new thread, so an
                    // outdated thread leaves here.
                    if (_thread != me) break;
                    if (_once.Count > 0)
                    {
                        (action, tcs) = _once.Dequeue();
                    }
                    else
                    {
                        var now = DateTime.UtcNow;
                        // A due prio job always wins. Within one list the oldest Due goes first:
                        // with Dues t and t−1s, the job at t−1s runs first.
                        var job = NextDue(_prioJobs, now) ?? NextDue(_jobs, now);
                        if (job != null)
                        {
                            job.Due = now + job.Period;
                            action = job.Action;
                        }
                    }
                }
                if (action != null)
                {
                    Execute(action, tcs);
                    // Picks again without waiting, so a backlog of due actions runs back to back.
                    continue;
                }
                _wake.WaitOne(Interval);
            }

            // Nach Stop noch eingereihte DoOnce-Aufgaben laufen hier, damit ihre Tasks fertig werden.
            while (true)
            {
                (Action, TaskCompletionSource<bool>) item;
                lock (_lock)
                {
                    if (_once.Count == 0) return;
                    item = _once.Dequeue();
                }
                Execute(item.Item1, item.Item2);
            }
        }

        private static Job NextDue(List<Job> jobs, DateTime now)
        {
            Job next = null;
            foreach (var job in jobs)
            {
                // The strict comparison keeps the first listed job when two have equal Due.
                if (job.Due <= now && (next == null || job.Due < next.Due)) next = job;
            }
            return next;
        }

        private void Execute(Action action, TaskCompletionSource<bool> tcs)
        {
            lock (_execLock)
            {
                try
                {
                    action();
                    tcs?.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    // A DoOnce failure ends up in its task. A cyclic job failure is only logged,
                    // and the job stays scheduled.
                    if (tcs != null) tcs.TrySetException(ex);
                    else _logger.Error("Scheduled job failed", ex);
                }
            }
        }

        public void Dispose()
        {
            Stop();
            // Stop ends the thread first; the _disposed flag then keeps any later Start from
            // making a new one.
            lock (_lock) _disposed = true;
        }
    }
}

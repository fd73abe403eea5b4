/*
 * Exercises the thread-backed Scheduler through its public calls only: periodic jobs, prioritized
 * jobs, one-off jobs, stopping and failing jobs. Each test builds a scheduler, adds jobs that bump
 * counters or record names, starts it, waits on those side effects and then stops it. Counters are
 * shared with the scheduler thread, so they are changed through Interlocked and read through
 * Volatile. The order list is guarded by a lock for the same reason.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Schedulers;

namespace HardwareComponentsTests
{
    public class SchedulerTests
    {
        /// <summary>
        /// Polls every 10 ms for up to 5 s. On timeout it returns quietly, so the assertions that
        /// follow report the failure.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (!condition() && DateTime.UtcNow < deadline) Thread.Sleep(10);
        }

        [Fact]
        public void RepeatsJobsAtTheirPeriodUntilStopped()
        {
            // Interval is 10 ms, so the scheduler checks for due jobs often enough to run the 50
            // ms job at about its period.
            using var scheduler = new Scheduler(1) { Interval = TimeSpan.FromMilliseconds(10) };
            int fast = 0, slow = 0;
            scheduler.Add(() => Interlocked.Increment(ref fast), TimeSpan.FromMilliseconds(50));
            // A one-hour period cannot come due again within the test. So the final count of 1
            // shows that each job runs once right after Start.
            scheduler.Add(() => Interlocked.Increment(ref slow), TimeSpan.FromHours(1));
            scheduler.Start();
            WaitFor(() => Volatile.Read(ref fast) >= 4);
            scheduler.Stop();
            var stoppedAt = Volatile.Read(ref fast);
            // About three fast periods. Any run after Stop would change the count read just
            // before.
            Thread.Sleep(150);
            Assert.True(stoppedAt >= 4);
            Assert.Equal(stoppedAt, Volatile.Read(ref fast));
            Assert.Equal(1, slow);
        }

        [Fact]
        public void PrioJobsAndDoOnceRunBeforeDueJobsOneAtATime()
        {
            using var scheduler = new Scheduler(1, 2);
            var order = new List<string>();
            var running = 0;
            var overlap = false;
            // Each job counts how many jobs are running. If a second one enters while another
            // runs, overlap is set. The 5 ms sleep widens that window so concurrent runs would
            // show.
            Action Job(string name) => () =>
            {
                if (Interlocked.Increment(ref running) > 1) overlap = true;
                lock (order) order.Add(name);
                Thread.Sleep(5);
                Interlocked.Decrement(ref running);
            };
            var entered = new ManualResetEventSlim();
            var gate = new ManualResetEventSlim();
            // This first prio job is not built with Job, so it stays out of order. It holds the
            // scheduler thread until gate is set, which leaves four recorded names.
            scheduler.AddPrio(() => { entered.Set(); gate.Wait(); }, TimeSpan.FromHours(1));
            scheduler.Add(Job("a"), TimeSpan.FromHours(1));
            scheduler.Add(Job("b"), TimeSpan.FromHours(1));
            scheduler.AddPrio(Job("prio"), TimeSpan.FromHours(1));
            scheduler.Start();
            // while the first prio job holds the thread a once-job is queued: it comes next
            Assert.True(entered.Wait(5000));
            // Queued while the thread is blocked. The expected order shows that it runs before the
            // second prio job, and that both run before the plain jobs, which run in the order
            // they were added.
            var once = scheduler.DoOnce(Job("once"));
            gate.Set();
            Assert.True(once.Wait(5000));
            WaitFor(() => { lock (order) return order.Count == 4; });
            scheduler.Stop();
            Assert.Equal(new[] { "once", "prio", "a", "b" }, order);
            Assert.False(overlap);
        }

        [Fact]
        public async Task DoOnceCompletesWhileStoppedAndPassesFailuresOn()
        {
            using var scheduler = new Scheduler(1);
            var ran = false;
            // The scheduler is not started, so DoOnce runs the action on the caller's thread. The
            // task is already complete when it returns.
            var task = scheduler.DoOnce(() => ran = true);
            Assert.True(task.IsCompleted);
            Assert.True(ran);
            // The job's exception is not thrown by DoOnce itself. It comes back through the
            // returned task, both while stopped and while running.
            await Assert.ThrowsAsync<InvalidOperationException>(() => scheduler.DoOnce(() => throw new InvalidOperationException()));

            scheduler.Start();
            await Assert.ThrowsAsync<InvalidOperationException>(() => scheduler.DoOnce(() => throw new InvalidOperationException()));
            scheduler.Stop();
            // After Stop, DoOnce again completes without a running scheduler.
            await scheduler.DoOnce(() => { });
        }

        [Fact]
        public void JobMayStopItsSchedulerAndFailingJobsDoNotEndIt()
        {
            using var scheduler = new Scheduler(1) { Interval = TimeSpan.FromMilliseconds(10) };
            var failures = 0;
            var stopped = new ManualResetEventSlim();
            // Runs 1 and 2 throw and run 3 succeeds. Reaching 3 at all shows that a throwing job
            // neither ends the scheduler nor drops itself.
            scheduler.Add(() => { if (Interlocked.Increment(ref failures) < 3) throw new Exception("read failed"); }, TimeSpan.FromMilliseconds(20));
            // Calls Stop from inside a job. stopped is only set if Stop returns while called on
            // the scheduler's own thread.
            scheduler.Add(() => { if (Volatile.Read(ref failures) >= 3) { scheduler.Stop(); stopped.Set(); } }, TimeSpan.FromMilliseconds(20));
            scheduler.Start();
            Assert.True(stopped.Wait(5000));
            var count = Volatile.Read(ref failures);
            // Five job periods. An unchanged count shows that no job ran after the in-job Stop.
            Thread.Sleep(100);
            Assert.Equal(count, Volatile.Read(ref failures));
        }
    }
}

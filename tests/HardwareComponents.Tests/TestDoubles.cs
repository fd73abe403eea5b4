/*
 * Provides test doubles for hardware component tests. ManualScheduler keeps its jobs until the
 * test calls RunAll, FakeClock hands out whatever time the test sets, and FakeCore records the
 * commands it receives as text. FakeCore also lets the test raise its charge point events on
 * demand. Connection and polling overrides in FakeCore do nothing, so no real I/O takes place.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using HardwareComponents;
using HardwareComponents.ChargePoints;
using HardwareComponents.Events.ChargePoints;
using HardwareComponentsShared;
using HardwareComponentsShared.Events;
using Schedulers;
using UnitValues;

namespace HardwareComponentsTests
{
    /// <summary>Runs the added polling jobs when the test says so.</summary>
    public class ManualScheduler : IScheduler
    {
        /// <summary>
        /// Prio and plain jobs land in this one list. RunAll therefore runs them in the order they
        /// were added, and the period is ignored.
        /// </summary>
        private readonly List<Action> _jobs = new List<Action>();
        public bool Running { get; private set; }
        public TimeSpan Interval { get; set; }
        public void Add(Action action, TimeSpan period) => _jobs.Add(action);
        public void AddPrio(Action action, TimeSpan period) => _jobs.Add(action);
        /// <summary>
        /// Runs the action inline and returns a completed task. If the action throws, the exception
        /// reaches the caller directly rather than through the task.
        /// </summary>
        public Task DoOnce(Action action) { action(); return Task.CompletedTask; }
        /// <summary>
        /// Start and Stop only flip Running. RunAll does not check it.
        /// </summary>
        public void Start() => Running = true;
        public void Stop() => Running = false;
        public void Dispose() { }
        /// <summary>
        /// Iterates over a copy of the list. A job that adds another job does not break the loop,
        /// and the added job first runs on the next RunAll.
        /// </summary>
        public void RunAll() { foreach (var job in _jobs.ToArray()) job(); }
    }

    public class FakeClock : ITimeStampSource
    {
        /// <summary>
        /// Settable, so tests move time by assigning Now.
        /// </summary>
        public DateTime Now { get; set; } = new DateTime(2024, 1, 1);
    }

    /// <summary>A charge point core that records the commands it gets.</summary>
    public class FakeCore : ChargePointCore
    {
        /// <summary>
        /// Entries read as "setpoint &lt;amperes&gt;" or "interruption &lt;state&gt;", in the order
        /// the commands arrived.
        /// </summary>
        public readonly List<string> Commands = new List<string>();

        public FakeCore(CurrentLimits limits) : base(new ChargePointParameters(1, 1, limits, null)) { }

        protected override void CheckModbusConnection() { }
        public override void ReInitIpConnections() { }
        public override void CheckComponentAvailability() { }
        protected override void SetupPolling() { }
        public override void StartPolling() { }
        public override void StopPolling() { }

        public override Task SetChargingCurrentSetpoint(CurrentValue setpoint)
        {
            Commands.Add("setpoint " + setpoint.AsAmpere);
            return Task.CompletedTask;
        }

        public override Task SwitchInterruptionState(InterruptionState state)
        {
            Commands.Add("interruption " + state);
            return Task.CompletedTask;
        }

        public override event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged;
        public override event EventHandler<CurrentEventArgs> ChargingCurrentSetpointChanged;
        public override event EventHandler<CarConnectionEventArgs> CarConnectionChanged;

        /// <summary>
        /// With no subscriber, the null-conditional call does nothing.
        /// </summary>
        public void RaiseInterruption(InterruptionState state) => InterruptionStateChanged?.Invoke(this, new InterruptionStateEventArgs(state));
        public void RaiseSetpoint(CurrentValue value) => ChargingCurrentSetpointChanged?.Invoke(this, new CurrentEventArgs(value));
    }
}

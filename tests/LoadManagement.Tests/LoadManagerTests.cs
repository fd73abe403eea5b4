/*
 * Tests the load manager end to end. Each test builds it from the factory with the concrete
 * component types, feeds it meter readings, charge point readings and error states, and polls the
 * recorded setpoints until the expected split appears. The time scaling ratio of 100 shortens
 * every configured delay and timeout a hundredfold, which is why several steps must be awaited by
 * polling. Build tests check the configuration rules that the factory enforces.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using HardwareComponents;
using HardwareComponents.ChargePoints;
using LoadManagement;
using LoadManagement.Enums;
using LoadManagement.Events;
using LoadManagement.Exceptions;
using LoadManagement.Interfaces;
using UnitValues;

namespace LoadManagement.Tests
{
    public class LoadManagerTests
    {
        /// <summary>
        /// Every current in these tests is given in amperes.
        /// </summary>
        private static CurrentValue A(double value) => new CurrentValue(value, CurrentUnit.Ampere);

        private static ILoadManagerFactory Factory() =>
            new LoadManagerFactory<SmartMeterManager, CurrentSumCalculator, OvercurrentProtectionManager, PeakConsumptionManager,
                ChargingCurrentDistributor, ChargePointControlLoop, ChargePointAllowedDeterminator, ChargePointErrorDelayor>();

        /// <summary>Builds a load manager the way the app does and records what it sends out.</summary>
        private sealed class Rig : IDisposable
        {
            public readonly ILoadManager Lm;
            /// <summary>
            /// Keeps only the last setpoint per slot. The events can arrive on the load manager's
            /// own threads, hence the concurrent collections.
            /// </summary>
            public readonly ConcurrentDictionary<uint, CurrentValue> Setpoints = new ConcurrentDictionary<uint, CurrentValue>();
            public readonly ConcurrentDictionary<uint, InterruptionState> Interruptions = new ConcurrentDictionary<uint, InterruptionState>();
            public readonly ConcurrentDictionary<uint, CurrentReadingState> Readings = new ConcurrentDictionary<uint, CurrentReadingState>();
            /// <summary>
            /// A queue rather than a last-value map, so tests can look at the whole sequence of
            /// states.
            /// </summary>
            public readonly ConcurrentQueue<SmartMeterState> LifeStates = new ConcurrentQueue<SmartMeterState>();
            public readonly ConcurrentQueue<OvercurrentState> Overcurrents = new ConcurrentQueue<OvercurrentState>();

            /// <summary>
            /// timeoutSeconds defaults to an hour, so the meter is not declared dead during a test
            /// unless a test asks for it. ratio 100 turns configured seconds into hundredths.
            /// </summary>
            public Rig(LoadManagementMode mode, double fuse, double reserve, (double min, double max)[] slots, uint? prio = null,
                double timeoutSeconds = 3600, double ratio = 100)
            {
                var factory = Factory().WithMode(mode).WithNumPhases(SmartMeterPhases.Three).WithFuse(A(fuse)).WithLoadReserve(A(reserve))
                    .WithMonitoringTimeout(TimeSpan.FromSeconds(timeoutSeconds)).WithTimeScalingRatio(ratio);
                for (var i = 0; i < slots.Length; i++)
                {
                    // Slots are numbered from 1 in array order, so slots[0] is slot 1.
                    factory.WithChargingCurrentLimits((uint) i + 1, new CurrentLimits(A(slots[i].min), A(slots[i].max)));
                }
                if (prio.HasValue) factory.WithPrioritizedChargePoint(prio.Value);

                Lm = factory.Build();
                // The sender of each load manager event is the slot number, cast from object.
                Lm.ChargingCurrentSetpointChanged += (s, e) => Setpoints[(uint) s] = e.Value;
                Lm.ChargingInterruptionStateChanged += (s, e) => Interruptions[(uint) s] = e.Value;
                Lm.InvalidCurrentChanged += (s, e) => Readings[(uint) s] = e.Value;
                Lm.SmartMeterLifeStateChanged += (s, e) => LifeStates.Enqueue(e.Value);
                Lm.OvercurrentStateChanged += (s, e) => Overcurrents.Enqueue(e.Value);
                // Every slot reports Charging before Start, so all of them take part in the
                // distribution from the first calculation.
                for (uint slot = 1; slot <= slots.Length; slot++)
                {
                    Lm.ChargePointStateReadingChanged(slot, ChargePointStatus.Charging);
                }
                Lm.Start();
            }

            public void Meter(double l1, double l2, double l3) =>
                Lm.SmartMeterCurrentValueChanged(new SmartMeterReading { CurrentL1 = A(l1), CurrentL2 = A(l2), CurrentL3 = A(l3) });

            /// <summary>
            /// Requires a setpoint for slots 1 to amps.Length. A slot with no setpoint yet counts
            /// as a mismatch. Values compare through CurrentValue equality with its small
            /// tolerance.
            /// </summary>
            public bool Is(params double[] amps)
            {
                for (uint slot = 1; slot <= amps.Length; slot++)
                {
                    if (!Setpoints.TryGetValue(slot, out var value) || !value.Equals(A(amps[slot - 1]))) return false;
                }
                return true;
            }

            public void WaitFor(params double[] amps) => Until(() => Is(amps), () => string.Join(", ", Setpoints));

            public static void Until(Func<bool> condition, Func<string> state = null)
            {
                var watch = Stopwatch.StartNew();
                while (!condition())
                {
                    // Fails after 15 s. The message includes the current state text to show how
                    // far the distribution got.
                    Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15), "timed out; " + state?.Invoke());
                    Thread.Sleep(10);
                }
            }

            public void Dispose() => Lm.Dispose();
        }

        [Theory]
        [InlineData("no mode")]
        [InlineData("no slots")]
        [InlineData("min below 6 A")]
        [InlineData("max above 32 A")]
        [InlineData("reserve above fuse")]
        public void Build_RejectsInvalidConfiguration(string fault)
        {
            // Every case starts from a valid configuration and breaks exactly one setting.
            // "reserve above fuse" sets a 4 A fuse under the 5 A reserve.
            var factory = Factory().WithNumPhases(SmartMeterPhases.Three).WithFuse(A(fault == "reserve above fuse" ? 4 : 63))
                .WithLoadReserve(A(5)).WithMonitoringTimeout(TimeSpan.FromSeconds(60));
            if (fault != "no mode") factory.WithMode(LoadManagementMode.Static);
            if (fault != "no slots")
                factory.WithChargingCurrentLimits(1, new CurrentLimits(A(fault == "min below 6 A" ? 5 : 6), A(fault == "max above 32 A" ? 33 : 16)));

            Assert.Throws<InvalidOperationException>(() => factory.Build());
        }

        [Theory]
        [InlineData(16, 5, false)] // 11 A available, 12 A of minimums
        [InlineData(17, 5, true)]  // exactly covered
        public void Build_ChecksThatFuseMinusReserveCoversTheMinimums(double fuse, double reserve, bool ok)
        {
            var factory = Factory().WithMode(LoadManagementMode.Static).WithFuse(A(fuse)).WithLoadReserve(A(reserve))
                .WithChargingCurrentLimits(1, new CurrentLimits(A(6), A(16)))
                .WithChargingCurrentLimits(2, new CurrentLimits(A(6), A(16)));
            // A successful build is disposed at once. Only the construction matters here.
            if (ok)
                factory.Build().Dispose();
            else
                Assert.Throws<MaxCurrentTooLowException>(() => factory.Build());
        }

        [Fact]
        public void Dynamic_SharesMeterHeadroom_PrioritizedSlotFirst_LeftoversToTheOthers()
        {
            // 38 A under the fuse; slot 2 is prioritized, slot 3 can only take 1 A above its minimum.
            using var rig = new Rig(LoadManagementMode.Dynamic, 40, 2, new[] { (6.0, 16.0), (6.0, 16.0), (6.0, 7.0) }, prio: 2);

            rig.Meter(10, 14, 3); // worst phase 14 A -> 24 A available, 6 A above the minimums all go to slot 2
            rig.WaitFor(6, 12, 6);

            rig.Meter(5, 6, 2); // worst phase 6 A -> 32 A: slot 2 full (16), 4 A shared, slot 3 capped, its rest to slot 1
            // 32 A less the 18 A of minimums leaves 14 A. Slot 2 takes 10 A to reach 16, and 4 A
            // remain. Slots 1 and 3 would get 2 A each, but slot 3 stops at 7. Its unused 1 A goes
            // to slot 1, giving 6+2+1 = 9.
            rig.WaitFor(9, 16, 7);

            rig.Meter(30, 1, 1); // worst phase 30 A -> 8 A, below the minimums: everyone at the minimum at once
            rig.WaitFor(6, 6, 6);
        }

        [Fact]
        public void Dynamic_PeakConsumerActivity_HoldsEverySlotAtItsMinimumUntilTheNextReading()
        {
            // Fuse 30 with no reserve. The 10 A on every phase leaves 20 A, split as 10 A per
            // slot.
            using var rig = new Rig(LoadManagementMode.Dynamic, 30, 0, new[] { (6.0, 16.0), (6.0, 16.0) });
            rig.Meter(10, 10, 10);
            rig.WaitFor(10, 10);

            rig.Lm.SignalPeakConsumerActivity();
            // Checked without waiting, so the drop to the minimums happens during the signal call
            // itself.
            Assert.True(rig.Is(6, 6));

            Thread.Sleep(400); // lock of 20 s / 100 has run out, but activity stays until a reading arrives
            Assert.True(rig.Is(6, 6));
            rig.Meter(10, 10, 10);
            rig.WaitFor(10, 10);
        }

        [Fact]
        public void Dynamic_NoReadingWithinTimeout_MeterDead_ThenAliveAgain()
        {
            using var rig = new Rig(LoadManagementMode.Dynamic, 30, 0, new[] { (6.0, 16.0) }, timeoutSeconds: 10);

            // The 10 s timeout scaled by 100 is 0.1 s. No reading is sent, so Dead must appear
            // first.
            Rig.Until(() => rig.LifeStates.Contains(SmartMeterState.Dead));
            rig.Meter(1, 1, 1);
            // Alive lasts only one timeout (0.1 s) before the next Dead, so look at the whole sequence.
            Rig.Until(() => rig.LifeStates.SkipWhile(s => s != SmartMeterState.Dead).Contains(SmartMeterState.Alive));
        }

        [Fact]
        public void InvalidChargingCurrent_RaisesInvalidCurrentChanged_EvenAsFirstReading()
        {
            using var rig = new Rig(LoadManagementMode.Static, 30, 0, new[] { (6.0, 16.0), (6.0, 16.0) });
            // Static mode splits fuse minus reserve from the start: 30 A as 15 A per slot.
            rig.WaitFor(15, 15);

            rig.Lm.ChargingCurrentReadingChanged(1, CurrentValue.CurrentNaN);
            // Read right away, so the reading state event is raised during the call.
            Assert.Equal(CurrentReadingState.Invalid, rig.Readings[1]);
            // Slot 1 is held at its 6 A minimum. Slot 2 would get the remaining 24 A but is capped
            // at its 16 A maximum.
            rig.WaitFor(6, 16); // an invalid reading blocks the slot

            rig.Lm.ChargingCurrentReadingChanged(1, A(8));
            Assert.Equal(CurrentReadingState.Valid, rig.Readings[1]);
            rig.WaitFor(15, 15);
        }

        [Fact]
        public void Overcurrent_InterruptsAfterTheDelay_AndContinuesWhenItEnds()
        {
            using var rig = new Rig(LoadManagementMode.Dynamic, 20, 0, new[] { (6.0, 16.0) });
            rig.Meter(4, 4, 4); // 16 A available
            rig.Lm.ChargingCurrentReadingChanged(1, A(30));
            rig.Meter(5, 5, 5); // base current now 20 A, the slot draws 30 A: 10 A over the 1 A threshold

            // Interruption follows only after the scaled overcurrent delay, so it is polled rather
            // than checked at once.
            Rig.Until(() => rig.Interruptions.TryGetValue(1, out var s) && s == InterruptionState.Interrupted);
            Assert.Contains(OvercurrentState.Active, rig.Overcurrents);

            rig.Lm.ChargingCurrentReadingChanged(1, A(0));
            rig.Meter(6, 6, 6);
            // The slot now draws 0 A and the new reading lifts the overcurrent, so the
            // interruption is lifted.
            Rig.Until(() => rig.Interruptions[1] == InterruptionState.Continued);
        }

        [Fact]
        public void Static_SharesFuseMinusReserveFromStart_AndRefusesMeterReadings()
        {
            using var rig = new Rig(LoadManagementMode.Static, 20, 2, new[] { (6.0, 16.0), (6.0, 16.0) });

            // In static mode the meter counts as alive from the start without any reading. Exactly
            // one Alive event is raised.
            Assert.Equal(new[] { SmartMeterState.Alive }, rig.LifeStates.ToArray());
            // 20 A fuse minus 2 A reserve is 18 A, split as 9 A per slot.
            rig.WaitFor(9, 9);
            Assert.Throws<InvalidOperationException>(() => rig.Meter(1, 1, 1));
        }

        [Fact]
        public void SlotError_BlocksTheSlotOnlyAfterTheDelay_AndClearingKeepsItsCurrentInTheSum()
        {
            using var rig = new Rig(LoadManagementMode.Dynamic, 30, 0, new[] { (6.0, 16.0), (6.0, 16.0) });
            rig.Meter(10, 10, 10); // 20 A available
            rig.WaitFor(10, 10);

            rig.Lm.ErrorStateChanged(1, ComponentSpecificErrorState.Active);
            // Checked at once, before the scaled delay can run out, so the split still shows the
            // values from before the error.
            Assert.True(rig.Is(10, 10)); // 90 s / 100 delay not over yet
            rig.WaitFor(6, 16);

            rig.Lm.ChargingCurrentReadingChanged(1, A(6));
            rig.Lm.ErrorStateChanged(1, ComponentSpecificErrorState.Inactive);
            rig.Meter(10, 10, 10); // slot 1 draws 6 of the 10 A measured -> 26 A available
            rig.WaitFor(13, 13);
        }
    }
}

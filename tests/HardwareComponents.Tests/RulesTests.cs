/*
 * Exercises ChargingCompletedMonitoring, CurrentLimits and FaultState. The monitoring tests feed
 * current and car-connection updates into a monitor with a 1 A threshold and a 100 ms span and
 * collect its state events in a locked list. The other tests check clamping into limits, limit
 * equality across units, and the text form and equality of fault states.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using HardwareComponents;
using HardwareComponents.ChargePoints;
using UnitValues;

namespace HardwareComponentsTests
{
    public class ChargingCompletedMonitoringTests
    {
        private readonly List<ChargingCompletedState> _states = new List<ChargingCompletedState>();
        private readonly ChargingCompletedMonitoring _monitoring = new ChargingCompletedMonitoring(new Ampere(1), TimeSpan.FromMilliseconds(100), 1);

        public ChargingCompletedMonitoringTests()
        {
            // The tests read the list while the monitor may still be raising events, so both sides
            // lock it.
            _monitoring.ChargingCompletedStateChanged += (s, e) => { lock (_states) _states.Add(e.Value); };
        }

        private ChargingCompletedState[] States()
        {
            lock (_states) return _states.ToArray();
        }

        [Fact]
        public void LowCurrentForTheWholeSpanCompletesCharging()
        {
            _monitoring.SetMonitoringState(MonitoringOperatingState.Inactive);
            _monitoring.SetMonitoringState(MonitoringOperatingState.Active);
            _monitoring.UpdateCarConnection(CarConnection.Connected);
            _monitoring.UpdateCurrentValue(new MilliAmpere(500));
            // Both 500 and 400 mA stay below 1 A, so completion is expected once the low current
            // has lasted 100 ms.
            Thread.Sleep(50);
            _monitoring.UpdateCurrentValue(new MilliAmpere(400));
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (States().Length < 2 && DateTime.UtcNow < deadline) Thread.Sleep(10);
            Assert.Equal(new[] { ChargingCompletedState.ChargingActive, ChargingCompletedState.ChargingCompleted }, States());
        }

        [Theory]
        [InlineData("threshold")]
        [InlineData("disconnect")]
        [InlineData("inactive")]
        public void ChargingStaysActive(string interruption)
        {
            _monitoring.SetMonitoringState(MonitoringOperatingState.Active);
            _monitoring.UpdateCarConnection(CarConnection.Connected);
            _monitoring.UpdateCurrentValue(new MilliAmpere(500));
            // Exactly 1 A is not below the threshold, so the current counts as charging.
            if (interruption == "threshold") _monitoring.UpdateCurrentValue(new Ampere(1));
            if (interruption == "disconnect") _monitoring.UpdateCarConnection(CarConnection.Disconnected);
            if (interruption == "inactive") _monitoring.SetMonitoringState(MonitoringOperatingState.Inactive);
            // 300 ms is three times the span, long enough for completion to have fired if nothing
            // had stopped it.
            Thread.Sleep(300);
            Assert.DoesNotContain(ChargingCompletedState.ChargingCompleted, States());
        }
    }

    public class LimitsAndFaultStateTests
    {
        /// <summary>
        /// With limits of 6 to 16 A, 20 becomes 16 and 4 becomes 6, both reporting a change. 10
        /// stays, and NaN passes through untouched; both report false.
        /// </summary>
        [Theory]
        [InlineData(20.0, 16.0, true)]
        [InlineData(4.0, 6.0, true)]
        [InlineData(10.0, 10.0, false)]
        [InlineData(double.NaN, double.NaN, false)]
        public void PushIntoLimitsClampsToTheBounds(double value, double expected, bool changed)
        {
            // The maximum is given as 16000 mA to show that bounds in mixed units still clamp in
            // amperes.
            var limits = new CurrentLimits(new Ampere(6), new MilliAmpere(16000));
            CurrentValue current = new Ampere(value);
            Assert.Equal(changed, limits.PushIntoLimits(ref current));
            Assert.Equal(new CurrentValue(expected, CurrentUnit.Ampere), current);
        }

        [Fact]
        public void LimitsCompareByValueAcrossUnits()
        {
            var limits = new CurrentLimits(new Ampere(6), new Ampere(16));
            Assert.True(limits.Equals(new CurrentLimitsImmutable(new MilliAmpere(6000), new CurrentValue(16, CurrentUnit.Ampere))));
            // A missing maximum is not equal to 16 A. After ChangeTo(null), the limits equal a
            // CurrentLimitsImmutable built with no arguments.
            Assert.False(limits.Equals(new CurrentLimitsImmutable(new Ampere(6), null)));
            limits.ChangeTo(null);
            Assert.True(limits.Equals(new CurrentLimitsImmutable()));
        }

        [Fact]
        public void FaultStateEqualsOnAllFourValues()
        {
            var fault = new FaultState(31, 0, 0, 1);
            // Each value is numbered 1 to 4 and written as eight hex digits, so 31 prints as
            // 0x0000001F.
            Assert.Equal("1:0x0000001F,2:0x00000000,3:0x00000000,4:0x00000001", fault.ToString());
            Assert.Equal(new FaultState(31, 0, 0, 1), fault);
            Assert.Equal(new FaultState(31, 0, 0, 1).GetHashCode(), fault.GetHashCode());
            // Changing only the fourth value breaks equality, so all four values take part.
            Assert.NotEqual(new FaultState(31, 0, 0, 2), fault);
        }
    }
}

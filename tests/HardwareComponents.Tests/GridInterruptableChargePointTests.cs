/*
 * Wraps a ChargePoint built over a FakeCore in GridInterruptableChargePoint and checks how grid
 * and load-management interruptions reach the station. FakeCore records each command it receives
 * as a string, keeps its load limits, and can raise setpoint and interruption reports as the
 * station would. The wrapper's own events go into _events. Comparing the two lists shows which
 * changes are sent to the station and which are only announced.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using HardwareComponents;
using HardwareComponents.ChargePoints;
using HardwareComponents.Events.ChargePoints;
using UnitValues;

namespace HardwareComponentsTests
{
    /// <summary>The grid-interruption decorator over a ChargePoint as the manager builds it.</summary>
    public class GridInterruptableChargePointTests
    {
        /// <summary>
        /// Limits of 6 to 16 A: 6 A is both the Interrupt6A clamp seen in the tests and the limits'
        /// minimum.
        /// </summary>
        private readonly FakeCore _core = new FakeCore(new CurrentLimits(new Ampere(6), new Ampere(16)));
        private readonly List<string> _events = new List<string>();

        private GridInterruptableChargePoint Create(GridInterruptionType type, bool resetsToMin = false)
        {
            var cp = new GridInterruptableChargePoint(new ChargePoint(_core), type, resetsToMin);
            cp.GridInterruptionStateChanged += (s, e) => _events.Add("grid " + e.Value);
            cp.LoadManagementInterruptionStateChanged += (s, e) => _events.Add("lm " + e.Value);
            cp.ChargingCurrentSetpointChanged += (s, e) => _events.Add("setpoint " + e.Value.AsAmpere);
            return cp;
        }

        [Fact]
        public async Task Interrupt6AClampsToSixAmpereAndRestoresAfterwards()
        {
            var cp = Create(GridInterruptionType.Interrupt6A);
            await cp.SetChargingCurrentSetpoint(new Ampere(16));
            await cp.SwitchGridInterruptionState(InterruptionState.Interrupted);
            // Interrupting sends setpoint 6 and lowers the station's maximum limit from 16 to 6 A.
            Assert.Equal(new Ampere(6), _core.LoadCurrentLimits.Max);

            // a request during the interruption is kept back and only announced
            await cp.SetChargingCurrentSetpoint(new Ampere(10));
            // the station's own change above 6 A is pushed back, its 6 A echo is swallowed
            _core.RaiseSetpoint(new Ampere(12));
            _core.RaiseSetpoint(new Ampere(6));
            // Continuing sends 12, the latest value including the station's own change, not the
            // earlier request of 10.
            await cp.SwitchGridInterruptionState(InterruptionState.Continued);

            Assert.Equal(new Ampere(16), _core.LoadCurrentLimits.Max);
            // Trace: 16 is sent, then 6 on interrupt. The request for 10 sends nothing. The
            // station's 12 is answered with 6, its echo of 6 sends nothing, and continuing sends
            // 12.
            Assert.Equal(new[] { "setpoint 16", "setpoint 6", "setpoint 6", "setpoint 12" }, _core.Commands);
            Assert.Equal(new[] { "grid Interrupted", "setpoint 10", "setpoint 12", "grid Continued" }, _events);
        }

        [Theory]
        [InlineData(false, "setpoint 16")]
        [InlineData(true, "setpoint 6")]
        public async Task Interrupt6AContinuesWithTargetOrMinimum(bool resetsToMin, string last)
        {
            var cp = Create(GridInterruptionType.Interrupt6A, resetsToMin);
            await cp.SetChargingCurrentSetpoint(new Ampere(16));
            await cp.SwitchGridInterruptionState(InterruptionState.Interrupted);
            await cp.SwitchGridInterruptionState(InterruptionState.Continued);
            // Continuing sends the stored 16 A target, or the 6 A minimum when resetsToMin is
            // true. Interrupt6A never sends interruption commands.
            Assert.Equal(last, _core.Commands[^1]);
            Assert.DoesNotContain(_core.Commands, c => c.StartsWith("interruption"));
        }

        [Fact]
        public async Task Interrupt0AInterruptsTheStationWhileAnySourceIsActive()
        {
            var cp = Create(GridInterruptionType.Interrupt0A);
            await cp.SwitchGridInterruptionState(InterruptionState.Interrupted);
            await cp.SwitchLoadManagementInterruptionState(InterruptionState.Interrupted);
            await cp.SwitchGridInterruptionState(InterruptionState.Continued);
            // Only the first active source interrupts the station. Clearing grid while load
            // management is still interrupted sends nothing.
            Assert.Equal(new[] { "interruption Interrupted" }, _core.Commands);

            await cp.SwitchLoadManagementInterruptionState(InterruptionState.Continued);
            // The station continues only once both sources have returned to Continued.
            Assert.Equal(new[] { "interruption Interrupted", "interruption Continued" }, _core.Commands);
            // the base reports its state itself, so only the unchanged requests were announced here
            Assert.Equal(new[] { "lm Interrupted", "grid Continued" }, _events);
        }

        [Fact]
        public async Task StationReportingTheWrongStateIsCorrected()
        {
            var cp = Create(GridInterruptionType.Interrupt0A);
            _core.RaiseInterruption(InterruptionState.Interrupted);
            // With no source active, a station reporting Interrupted is told to continue, and no
            // event is raised.
            Assert.Equal(new[] { "interruption Continued" }, _core.Commands);
            Assert.Empty(_events);

            await cp.SwitchGridInterruptionState(InterruptionState.Interrupted);
            _core.RaiseInterruption(InterruptionState.Interrupted);
            // Once a grid interruption is requested, the station's Interrupted report is announced
            // for both sources: load management as Continued and grid as Interrupted.
            Assert.Equal(new[] { "lm Continued", "grid Interrupted" }, _events);
        }
    }
}

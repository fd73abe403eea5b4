/*
 * Checks the actions that ChargePointValueProcessor hands out for each charge-point CO. Each test
 * requests an action for a CO and a recording fake charge point, invokes it with a KNX value, and
 * inspects which calls and arguments the fake recorded. The setpoint tests first set the KNX
 * current unit in which the value is read.
 */
using System;
using System.Linq;
using HardwareComponents;
using HardwareComponents.ChargePoints;
using HardwareComponents.Interfaces.ChargePoints;
using UnitValues;

namespace EChargeIIApp.Tests
{
    public class ChargePointValueProcessorTests
    {
        /// <summary>
        /// The limits getter is keyed by its accessor name because the fake answers by the invoked
        /// member's name. Setpoints are held within these limits of 6 A to 16 A.
        /// </summary>
        private static (IGridInterruptableChargePoint Cp, Fake<IGridInterruptableChargePoint> Fake) ChargePoint()
        {
            var (cp, fake) = Fake<IGridInterruptableChargePoint>.Create();
            fake.Returns["get_LoadCurrentLimits"] = new CurrentLimits(new Ampere(6), new Ampere(16));
            return (cp, fake);
        }

        /// <summary>
        /// Worked cases: 10.4 A becomes 10 A, 15.5 A becomes 16 A, 3 A rises to 6 A and 40 A falls
        /// to 16 A. A value of 0 passes unclamped, and 8000.5 mA rounds up to 8001 mA.
        /// </summary>
        [Theory]
        [InlineData(CurrentUnit.Ampere, 10.4, 10000)]
        [InlineData(CurrentUnit.Ampere, 15.5, 16000)]
        [InlineData(CurrentUnit.Ampere, 3, 6000)]
        [InlineData(CurrentUnit.Ampere, 40, 16000)]
        [InlineData(CurrentUnit.Ampere, 0, 0)]
        [InlineData(CurrentUnit.MilliAmpere, 8000.5, 8001)]
        [InlineData(CurrentUnit.MilliAmpere, 0, 0)]
        public void Setpoint_IsRoundedAndHeldInTheLimits_ZeroPasses(CurrentUnit unit, double value, double expectedMilliAmpere)
        {
            var processor = new ChargePointValueProcessor();
            processor.ConfigureKnxCurrentUnit(unit);
            var (cp, fake) = ChargePoint();

            processor.ChargePointOperationAction(cp, CoChargePoint.CoControlChargeCurrentSetpoint)(value);

            // The search is filtered by name because reading the limits is recorded as a call too.
            var call = Assert.Single(fake.Calls, c => c.Name == nameof(IChargePoint.SetChargingCurrentSetpoint));
            Assert.Equal(expectedMilliAmpere, ((CurrentValue)call.Args[0]).AsMilliAmpere, 3);
        }

        [Fact]
        public void Setpoint_ThatIsNoNumber_ThrowsInvalidCast_AndSetsNothing()
        {
            var (cp, fake) = ChargePoint();
            var action = new ChargePointValueProcessor().ChargePointOperationAction(cp, CoChargePoint.CoControlChargeCurrentSetpoint);

            // The failed cast happens before any setpoint call reaches the charge point.
            Assert.Throws<InvalidCastException>(() => action("sixteen"));
            Assert.DoesNotContain(fake.Calls, c => c.Name == nameof(IChargePoint.SetChargingCurrentSetpoint));
        }

        [Theory]
        [InlineData(CoChargePoint.CoControlStartStopLoading, true, nameof(IChargePoint.SwitchOperationState), OperatingState.Started)]
        [InlineData(CoChargePoint.CoControlStartStopLoading, false, nameof(IChargePoint.SwitchOperationState), OperatingState.Stopped)]
        [InlineData(CoChargePoint.CoControlChargingInterruption, true, nameof(IChargePoint.SwitchInterruptionState), InterruptionState.Continued)]
        [InlineData(CoChargePoint.CoControlChargingInterruption, false, nameof(IChargePoint.SwitchInterruptionState), InterruptionState.Interrupted)]
        [InlineData(CoChargePoint.CoControlUnlockPlug, false, nameof(IChargePoint.UnlockCarConnection), null)]
        public void ControlCos_CallTheChargePoint(CoChargePoint co, bool value, string method, object argument)
        {
            var (cp, fake) = ChargePoint();

            new ChargePointValueProcessor().ChargePointOperationAction(cp, co)(value);

            // These actions make exactly one call. Unlock is called even for false and passes no
            // argument.
            var call = Assert.Single(fake.Calls);
            Assert.Equal(method, call.Name);
            Assert.Equal(argument, call.Args.FirstOrDefault());
        }

        [Fact]
        public void StatusCo_HasNoAction_NullChargePointThrows()
        {
            var processor = new ChargePointValueProcessor();
            Assert.Null(processor.ChargePointOperationAction(ChargePoint().Cp, CoChargePoint.CoStatusChargePointState));
            // A status CO yields no action. A null charge point throws when the action is
            // requested, not when it runs.
            Assert.Throws<ArgumentNullException>(() => processor.ChargePointOperationAction(null, CoChargePoint.CoControlUnlockPlug));
        }
    }
}

/*
 * Checks two pieces of EChargeIIApp. The LED manager raises a change only when the highest code
 * across the gateway and the charge point slots moves. A Temperature sending behavior gets a
 * one-shot timer for Cyclic and OnChangeAndCyclic, but none for OnChange.
 */
using System;
using System.Collections.Generic;
using EChargeIIApp.ETSConfiguration;
using static EChargeIIApp.ETSConfiguration.EtsConfiguration;

namespace EChargeIIApp.Tests
{
    public class LedManagerAndTimerTests
    {
        [Fact]
        public void LedManager_HighestCodeWins_OnlyChangesOfItAreRaised()
        {
            var led = new LedManager();
            var codes = new List<int>();
            led.LedCodeChanged += (_, e) => codes.Add(e.Code);

            // Trace: slot 2 at 5 raises 5, and the gateway's 3 stays below it, so it raises
            // nothing. Slot 5 at 9 raises 9. Lowering slot 5 to 1 leaves slot 2's 5 as the
            // highest, so 5 is raised again.
            led.LedCodeChangedChargePoint(2, 5);
            led.LedCodeChangedGateway(3);
            led.LedCodeChangedChargePoint(5, 9);
            led.LedCodeChangedChargePoint(5, 1);

            Assert.Equal(new[] { 5, 9, 5 }, codes);
            // Slots are numbered from 1 to 5, so 0 and 6 are rejected.
            Assert.Throws<ArgumentOutOfRangeException>(() => led.LedCodeChangedChargePoint(0, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => led.LedCodeChangedChargePoint(6, 1));
        }

        [Theory]
        [InlineData(CoSendingType.OnChange, false)]
        [InlineData(CoSendingType.OnChangeAndCyclic, true)]
        [InlineData(CoSendingType.Cyclic, true)]
        public void CyclicTimers_OnlyCyclicSendingTypesGetAOneShotTimer(CoSendingType type, bool hasTimer)
        {
            var behaviors = new SendingBehaviors();
            behaviors.Type.Add(SendingBehaviorType.Temperature, new SendingBehavior { Interval = 60, SendingType = type });
            behaviors.Type.Add(SendingBehaviorType.Error, new SendingBehavior { Interval = 10, SendingType = CoSendingType.OnChange });
            behaviors.Type.Add(SendingBehaviorType.CurrentPowerEnergy, new SendingBehavior { Interval = 10, SendingType = CoSendingType.OnChange });
            // The factory ignores its argument and returns a fresh timer on each call.
            var timers = new KnxCyclicTimers(_ => new global::Timers.Timer());

            timers.SetupCyclicTimers(behaviors);

            Assert.Null(timers.FaultTimer);
            Assert.Null(timers.CurrentPowerTimer);
            Assert.Equal(hasTimer, timers.TemperatureTimer != null);
            if (hasTimer)
            {
                // The interval is configured in seconds and stored in milliseconds, so 60 becomes
                // 60000.
                Assert.Equal(60000, timers.TemperatureTimer.Interval);
                Assert.False(timers.TemperatureTimer.AutoReset);
            }
            // Resetting drops the timer, so the property reads null again.
            timers.ResetAllTimers();
            Assert.Null(timers.TemperatureTimer);
        }
    }
}

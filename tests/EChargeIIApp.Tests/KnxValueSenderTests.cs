/*
 * Tests KnxValueSender, which routes SetValue calls by CO to their value objects and writes what
 * they emit through its callback, captured here in _written. Unit values compare against a
 * threshold of their own kind and convert with a DPT converter. KnxValueSenderCoDependent holds
 * the values for a CO until the sender reports that the CO it depends on was sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EChargeIIApp.Converters;
using EChargeIIApp.ETSConfiguration;
using EChargeIIApp.Tools;
using EChargeIIApp.Values;
using UnitValues;

namespace EChargeIIApp.Tests
{
    public class KnxValueSenderTests
    {
        private readonly List<(uint Co, object Value)> _written = new List<(uint, object)>();

        private KnxValueSender Sender() => new KnxValueSender((co, value) => _written.Add((co, value)));

        [Fact]
        public void SetValue_WritesAChangedValueOnce_AndReportsItsState()
        {
            var sender = Sender();
            sender.SetupValue(94, new Value());

            // A repeat of the same value is Unchanged and not written, and a CO never set up
            // returns Undefined.
            Assert.Equal(ValueSetState.ChangedKnx, sender.SetValue(94, true));
            Assert.Equal(ValueSetState.Unchanged, sender.SetValue(94, true));
            Assert.Equal(ValueSetState.ChangedKnx, sender.SetValue(94, false));
            Assert.Equal(ValueSetState.Undefined, sender.SetValue(95, "not set up"));
            Assert.Equal(new[] { (94u, (object)true), (94u, (object)false) }, _written);
        }

        [Fact]
        public void SendOnValueChangedDisabled_OnlyKeepsTheValue_UntilTheCyclicResend()
        {
            var sender = Sender();
            var value = new Value(SendOnValueChanged.Disabled);
            sender.SetupValue(80, value);
            // Resending before any value is set writes nothing. With sending on change disabled, a
            // new value is kept as ChangedInternal until the next resend writes it.
            value.Resend();

            Assert.Equal(ValueSetState.ChangedInternal, sender.SetValue(80, "SN1"));
            Assert.Empty(_written);
            value.Resend();
            Assert.Equal((80u, (object)"SN1"), Assert.Single(_written));
        }

        /// <summary>
        /// Starting from 10 A with a 500 mA threshold, 10.4 A moves 400 mA and is held back, so the
        /// last write stays 10. Both 10.6 A and 9.4 A move 600 mA and are sent.
        /// </summary>
        [Theory]
        [InlineData(10.4, false)]
        [InlineData(10.6, true)]
        [InlineData(9.4, true)]
        public void CurrentValue_IsSentWhenItMovesByMoreThanTheThreshold(double next, bool sent)
        {
            var sender = Sender();
            sender.SetupValue(162, new CurrentKnxValue(new Thresholds { CurrentMilliAmpere = 500 }, CurrentToKnxConverterFactory.Build(0)));
            sender.SetValue(162, new CurrentValue(10, CurrentUnit.Ampere));

            var state = sender.SetValue(162, new CurrentValue(next, CurrentUnit.Ampere));

            Assert.Equal(sent ? ValueSetState.ChangedKnx : ValueSetState.Unchanged, state);
            Assert.Equal(sent ? next : 10.0, (double)_written.Last().Value, 6);
        }

        [Fact]
        public void UnitValue_ComparesWithTheLastValueKept_AndANaNStepCounts()
        {
            var value = new CurrentKnxValue(new Thresholds { CurrentMilliAmpere = 500 }, CurrentToKnxConverterFactory.Build(2));
            var sent = new List<object>();
            value.AddCallback(sent.Add);

            // 10.4 A is within 500 mA of 10 A and is dropped. 10.8 A is compared with 10 A, the
            // last value that passed, not with 10.4 A, so it is sent. A NaN after a number is
            // sent, a second NaN is not, and a number after a NaN is sent again.
            foreach (var ampere in new[] { 10.0, 10.4, 10.8, double.NaN, double.NaN, 10.8 })
            {
                value.SetValue(new CurrentValue(ampere, CurrentUnit.Ampere));
            }

            Assert.Equal(new[] { 10000.0, 10800.0, double.NaN, 10800.0 }, sent.Cast<double>());
        }

        [Fact]
        public void EachUnitValueUsesTheThresholdOfItsKind()
        {
            var t = new Thresholds { CurrentMilliAmpere = 500, PowerWatt = 100, EnergyWattHour = 1000, TemperatureKelvin = 1.5f };
            // With thresholds of 100 W, 1000 Wh and 1.5 K, steps of 90 W, 900 Wh and 1.4 K are
            // held. Steps of 110 W, 1100 Wh and 1.6 K are sent, as 1.11 kW, 6100 Wh and 21.6 °C.
            AssertThreshold(new PowerKnxValue(t, PowerToKnxConverterFactory.Build(1)),
                            new PowerValue(1000, PowerUnit.Watt), new PowerValue(1090, PowerUnit.Watt), new PowerValue(1110, PowerUnit.Watt), 1.11);
            AssertThreshold(new EnergyKnxValue(t, EnergyToKnxConverterFactory.Build(1)),
                            new EnergyValue(5000, EnergyUnit.WattHour), new EnergyValue(5900, EnergyUnit.WattHour), new EnergyValue(6100, EnergyUnit.WattHour), 6100);
            AssertThreshold(new TemperatureKnxValue(t),
                            new TemperatureValue(20, TemperatureUnit.DegCelsius), new TemperatureValue(21.4, TemperatureUnit.DegCelsius), new TemperatureValue(21.6, TemperatureUnit.DegCelsius), 21.6);
        }

        /// <summary>
        /// Calls the value directly without a sender, and the callback keeps the last KNX value
        /// emitted.
        /// </summary>
        private static void AssertThreshold(IValue value, object first, object within, object beyond, double sentKnx)
        {
            object last = null;
            value.AddCallback(v => last = v);
            Assert.Equal(ValueSetState.ChangedKnx, value.SetValue(first));
            Assert.Equal(ValueSetState.Unchanged, value.SetValue(within));
            Assert.Equal(ValueSetState.ChangedKnx, value.SetValue(beyond));
            Assert.Equal(sentKnx, Convert.ToDouble(last), 6);
        }

        [Fact]
        public void CoDependent_HoldsTheNewestValueUntilItsDependentCoWasSent()
        {
            var sender = Sender();
            var dependent = new KnxValueSenderCoDependent(sender.SetValue);
            sender.RaiseKnxValueSentEvent += (_, e) => dependent.OnRaiseKnxValueSentEvent(e);
            sender.SetupValue(94, new Value(), new ValueLogSettings(ValueLogType.Always), NotifyDependentCaller.Enabled);
            sender.SetupValue(96, new Value());
            // CO 96 waits until CO 94 has been sent with state ChangedKnx or Unchanged.
            dependent.SetupDependencies(96, new KnxValueSetCoFilter(94, new List<ValueSetState> { ValueSetState.ChangedKnx, ValueSetState.Unchanged }));

            // While 94 is unsent, values for 96 return Undefined and only the newest, E2, is held.
            // Setting 94 then writes 94 and flushes E2, in that order, and later values for 96
            // pass straight through.
            Assert.Equal(ValueSetState.Undefined, dependent.SetValue(96, "E1"));
            Assert.Equal(ValueSetState.Undefined, dependent.SetValue(96, "E2"));
            Assert.Empty(_written);

            Assert.Equal(ValueSetState.ChangedKnx, dependent.SetValue(94, true));
            Assert.Equal(new[] { (94u, (object)true), (96u, (object)"E2") }, _written);
            Assert.Equal(ValueSetState.ChangedKnx, dependent.SetValue(96, "E3"));
        }
    }
}

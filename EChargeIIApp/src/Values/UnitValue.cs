using System;
using EChargeIIApp.Converters;
using EChargeIIApp.ETSConfiguration;
using UnitValues;

namespace EChargeIIApp.Values
{
    /// <summary>
    /// A value with a unit: it counts as changed only when it moved by more than the threshold from
    /// the last value kept, and it goes to the bus in the form its DPT wants.
    /// </summary>
    public class UnitValue<T> : Value where T : class
    {
        private readonly double _threshold;
        private readonly Func<T, double> _magnitude;
        private readonly Func<T, object> _toKnxValue;

        /// <param name="threshold">in the unit that magnitude returns</param>
        public UnitValue(double threshold, Func<T, double> magnitude, Func<T, object> toKnxValue, SendOnValueChanged sendOnValueChanged)
            : base(sendOnValueChanged)
        {
            _threshold = threshold;
            _magnitude = magnitude;
            _toKnxValue = toKnxValue;
        }

        protected override bool IsChanged(object lastValue, object newValue)
        {
            var last = _magnitude((T)lastValue);
            var next = _magnitude((T)newValue);
            // A step from or to NaN (no reading) always counts as a change.
            if (double.IsNaN(last) || double.IsNaN(next))
            {
                return double.IsNaN(last) != double.IsNaN(next);
            }
            return Math.Abs(next - last) > _threshold;
        }

        protected override object ToKnxValue(object value) => _toKnxValue((T)value);
    }

    public class CurrentKnxValue : UnitValue<CurrentValue>
    {
        public CurrentKnxValue(Thresholds thresholds, CurrentValueToKnxValue converter, SendOnValueChanged sendOnValueChanged = SendOnValueChanged.Enabled)
            : base(thresholds.CurrentMilliAmpere, v => v.AsMilliAmpere, converter.ToKnxValue, sendOnValueChanged)
        {
        }
    }

    public class PowerKnxValue : UnitValue<PowerValue>
    {
        public PowerKnxValue(Thresholds thresholds, PowerValueToKnxValue converter, SendOnValueChanged sendOnValueChanged = SendOnValueChanged.Enabled)
            : base(thresholds.PowerWatt, v => v.AsWatt, v => converter.ToKnxValue(v), sendOnValueChanged)
        {
        }
    }

    public class EnergyKnxValue : UnitValue<EnergyValue>
    {
        public EnergyKnxValue(Thresholds thresholds, EnergyValueToKnxValue converter, SendOnValueChanged sendOnValueChanged = SendOnValueChanged.Enabled)
            : base(thresholds.EnergyWattHour, v => v.AsWattHour, v => converter.ToKnxValue(v), sendOnValueChanged)
        {
        }
    }

    /// <summary>
    /// Sent as degrees Celsius (DPT 9.001); a difference in kelvin equals one in degrees Celsius.
    /// </summary>
    public class TemperatureKnxValue : UnitValue<TemperatureValue>
    {
        public TemperatureKnxValue(Thresholds thresholds, SendOnValueChanged sendOnValueChanged = SendOnValueChanged.Enabled)
            : base(thresholds.TemperatureKelvin, v => v.AsDegCelsius, v => v.AsDegCelsius, sendOnValueChanged)
        {
        }
    }
}

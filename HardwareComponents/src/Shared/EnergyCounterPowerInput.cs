using System;
using HardwareComponentsShared.Events;
using UnitValues;

namespace HardwareComponentsShared
{
    /// <summary>
    /// Zählt Energie aus Leistungswerten: jede Leistung gilt bis zum nächsten SetPower, die
    /// Energie dieser Zeit wird auf Value addiert und über EnergyValueChanged gemeldet.
    /// </summary>
    public class EnergyCounterPowerInput
    {
        private readonly ITimeStampSource _time;
        private readonly object _lock = new object();
        private PowerValue _lastPower;
        private DateTime _lastTimeStamp;
        private EnergyValue _value = EnergyValue.EnergyZero;

        public EnergyCounterPowerInput(ITimeStampSource time = null)
        {
            _time = time;
        }

        public event EventHandler<EnergyEventArgs> EnergyValueChanged;

        /// <summary>
        /// Zählerstand; Setzen gibt den Stand vor, auf den weitere Leistung aufaddiert wird.
        /// </summary>
        public EnergyValue Value
        {
            get { lock (_lock) return _value; }
            set
            {
                lock (_lock) _value = value;
                EnergyValueChanged?.Invoke(this, new EnergyEventArgs(value));
            }
        }

        public void SetPower(PowerValue power)
        {
            EnergyValue value;
            lock (_lock)
            {
                var now = _time?.Now ?? DateTime.UtcNow;
                // Der erste Wert startet nur die Zählung; NaN-Leistung zählt nicht.
                if (_lastPower == null || _lastPower.IsNaN)
                {
                    _lastPower = power;
                    _lastTimeStamp = now;
                    return;
                }
                var hours = (now - _lastTimeStamp).TotalHours;
                _value = new EnergyValue(_value.AsWattHour + _lastPower.AsWatt * hours, EnergyUnit.WattHour);
                _lastPower = power;
                _lastTimeStamp = now;
                value = _value;
            }
            EnergyValueChanged?.Invoke(this, new EnergyEventArgs(value));
        }
    }
}

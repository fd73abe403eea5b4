/*
 * Holds an energy reading that the device reports itself. SetEnergy and the Value setter store the
 * reading without any lock or comparison, and raise EnergyValueChanged on the caller's thread each
 * time, even for an unchanged value.
 */
using System;
using HardwareComponentsShared.Events;
using UnitValues;

namespace HardwareComponentsShared
{
    /// <summary>
    /// Energiezähler für Geräte, die ihren Zählerstand selbst liefern: SetEnergy übernimmt ihn.
    /// </summary>
    public class EnergyCounterEnergyInput
    {
        private EnergyValue _value = EnergyValue.EnergyZero;

        public event EventHandler<EnergyEventArgs> EnergyValueChanged;

        public EnergyValue Value
        {
            get { return _value; }
            set
            {
                _value = value;
                EnergyValueChanged?.Invoke(this, new EnergyEventArgs(value));
            }
        }

        public void SetEnergy(EnergyValue energy)
        {
            Value = energy;
        }
    }
}

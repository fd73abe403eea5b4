/*
 * Event data that carries one EnergyValue, fixed at construction, for energy consumption
 * notifications.
 */
using System;
using UnitValues;

namespace HardwareComponents.Events.ChargePoints
{
    public class EnergyConsumptionEventArgs : EventArgs
    {
        public EnergyConsumptionEventArgs(EnergyValue value)
        {
            Value = value;
        }

        public EnergyValue Value { get; }
    }
}

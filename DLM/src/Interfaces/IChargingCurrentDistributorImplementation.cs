/*
 * Core distributor contract: it takes per-slot allowance changes and the available base current,
 * and raises charging current changes.
 */
using System;
using DLM.Events;
using HardwareComponents.Events;
using UnitValues;

namespace DLM.Interfaces
{
    public interface IChargingCurrentDistributorImplementation
    {
        void ChargePointAllowanceChanged(uint slot, Allowance allowance);
        void AvailableBaseCurrentChanged(CurrentValue baseCurrent);

        event EventHandler<ChargingCurrentEventArgs> ChargingCurrentChanged;
    }
}

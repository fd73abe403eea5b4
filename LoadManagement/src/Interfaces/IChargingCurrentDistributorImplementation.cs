/*
 * Core distributor contract: takes per-slot allowance changes and the available base current, and
 * announces charging currents through ChargingCurrentChanged.
 */
using System;
using LoadManagement.Events;
using HardwareComponentsShared.Events;
using UnitValues;

namespace LoadManagement.Interfaces
{
    public interface IChargingCurrentDistributorImplementation
    {
        void ChargePointAllowanceChanged(uint slot, Allowance allowance);

        void AvailableBaseCurrentChanged(CurrentValue baseCurrent);

        event EventHandler<CurrentEventArgs> ChargingCurrentChanged;
    }
}

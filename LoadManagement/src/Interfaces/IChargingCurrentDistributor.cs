/*
 * Adds configuration and disposal to the distributor implementation. Per-slot CurrentLimits are
 * given either with one prioritized slot or without priority; inputs and the output event come
 * from the base interface.
 */
using System;
using System.Collections.Generic;
using LoadManagement.Events;
using HardwareComponents;
using HardwareComponentsShared.Events;
using UnitValues;

namespace LoadManagement.Interfaces
{
    public interface IChargingCurrentDistributor : IChargingCurrentDistributorImplementation, IDisposable
    {
        void ConfigureWithPrio(Dictionary<uint, CurrentLimits> currentLimits, uint prioritizedSlot);

        void ConfigureWithoutPrio(Dictionary<uint, CurrentLimits> currentLimits);
    }
}

/*
 * Extends the distributor contract with disposal and configuration by per-slot current limits,
 * with or without one prioritized slot.
 */
using System;
using System.Collections.Generic;
using HardwareComponents;

namespace DLM.Interfaces
{
    public interface IChargingCurrentDistributor : IChargingCurrentDistributorImplementation, IDisposable
    {
        void ConfigureWithPrio(Dictionary<uint, CurrentLimits> currentLimits, uint prioritizedSlot);
        void ConfigureWithoutPrio(Dictionary<uint, CurrentLimits> currentLimits);
    }
}

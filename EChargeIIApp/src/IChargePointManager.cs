/*
 * Creates and holds charge points keyed by slot, with a nullable entry per slot. It resolves a raw
 * object number to a charge point, a uint and a CoChargePoint member. CreateChargePoints takes two
 * getters that return, for a given slot, the error delegate of the charge point core and that of
 * its external meter.
 */
using System;
using System.Collections.Generic;
using ErrorHandler.Interfaces;
using EChargeIIApp.ETSConfiguration;
using HardwareComponents.Interfaces;
using HardwareComponents.Interfaces.ChargePoints;

namespace EChargeIIApp
{
    public delegate IChargePointCoreErrorDelegate ErrorHandlerDelegateProviderGetter(uint slot);
    public delegate IExternalElectricMeterErrorDelegate ExternalElectricMeterDelegateProviderGetter(uint slot);

    public interface IChargePointManager : IDisposable
    {
        Dictionary<uint, ChargePointEntry?> ChargePointEntryCollection { get; }

        void CreateChargePoints(
            EtsConfiguration etsConfiguration,
            ErrorHandlerDelegateProviderGetter getErrorHandlerDelegateProvider,
            ExternalElectricMeterDelegateProviderGetter getExternalElectricMeterDelegateProvider);
        Tuple<IGridInterruptableChargePoint, uint, CoChargePoint> GetChargePointForCo(uint co);
    }
}

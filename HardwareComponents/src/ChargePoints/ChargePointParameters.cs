/*
 * Bundles the settings one charge point is built from: slot, Modbus client address and optional
 * network endpoint, current and temperature limits, error callbacks, and the phase-switching
 * options that ExternalPhaseSwitcherCreator reads to choose a switcher.
 */
using System;
using System.Net;
using ErrorHandler.Interfaces;
using HardwareComponentsShared;
using UnitValues;

namespace HardwareComponents.ChargePoints
{
    public struct ChargePointParameters
    {
        public SlotNumber Slot;
        public IPEndPoint EndPoint = null;
        public ModbusIndividualAddress ClientId;
        public CurrentLimits CurrentLimits;
        public TemperatureWarningLimits TempLimits = null;
        public IChargePointCoreErrorDelegate ErrorCallbacks;
        /// <summary>
        /// No constructor sets these two fields, so they stay false and 20 seconds unless assigned
        /// after construction. A default-initialized struct, from default or a parameterless new,
        /// skips the initializers and gives false and a zero delay.
        /// </summary>
        public bool PhaseSwitchingPossible = false;
        public TimeSpan PhaseSwitchDelay = TimeSpan.FromSeconds(20);

        /// <summary>
        /// The overloads differ only in whether the endpoint and the temperature limits are passed
        /// in. Any that are left out keep their null initializers.
        /// </summary>
        public ChargePointParameters(SlotNumber slot, IPEndPoint endPoint, ModbusIndividualAddress clientId, CurrentLimits currentLimits, IChargePointCoreErrorDelegate errorCallbacks)
        {
            Slot = slot;
            EndPoint = endPoint;
            ClientId = clientId;
            CurrentLimits = currentLimits;
            ErrorCallbacks = errorCallbacks;
        }
        
        public ChargePointParameters(SlotNumber slot, IPEndPoint endPoint, ModbusIndividualAddress clientId, CurrentLimits currentLimits, TemperatureWarningLimits tempLimits, IChargePointCoreErrorDelegate errorCallbacks)
        {
            Slot = slot;
            EndPoint = endPoint;
            ClientId = clientId;
            CurrentLimits = currentLimits;
            TempLimits = tempLimits;
            ErrorCallbacks = errorCallbacks;
        }
        
        public ChargePointParameters(SlotNumber slot, ModbusIndividualAddress clientId, CurrentLimits currentLimits, IChargePointCoreErrorDelegate errorCallbacks)
        {
            Slot = slot;
            ClientId = clientId;
            CurrentLimits = currentLimits;
            ErrorCallbacks = errorCallbacks;
        }

        public ChargePointParameters(SlotNumber slot, ModbusIndividualAddress clientId, CurrentLimits currentLimits, TemperatureWarningLimits tempLimits, IChargePointCoreErrorDelegate errorCallbacks)
        {
            Slot = slot;
            ClientId = clientId;
            CurrentLimits = currentLimits;
            TempLimits = tempLimits;
            ErrorCallbacks = errorCallbacks;
        }
    }
}

/*
 * Describes an electric meter reached over Modbus. It follows the same InitModbusConnection,
 * StartConnecting and StopConnecting sequence as IChargePointCore and publishes every reading as
 * an event: current and power per phase and summed, highest-phase current, and total energy.
 * Errors arrive on three separate events next to ConnectedChanged.
 */
using System;
using HardwareComponents.Events.ElectricMeters;
using HardwareComponentsShared.Events;
using ModbusCommunicationManager;
using ModbusCommunicationManager.Interfaces;

namespace HardwareComponents.Interfaces.ElectricMeters
{
    public interface IElectricMeter : IDisposable
    {
        void InitModbusConnection(IModbusCommunicationManager commManager);
        void StartConnecting();
        void StopConnecting();

        /// <summary>
        /// Sets the energy total from outside; the interface reports the total only through
        /// EnergyConsumptionTotalChanged.
        /// </summary>
        void SetEnergyConsumptionTotal(UnitValues.EnergyValue value);

        event EventHandler<CurrentEventArgs> ChargingCurrentSumChanged;
        /// <summary>
        /// The highest-phase value has its own event beside the sum and L1 to L3, so a listener
        /// that needs the maximum does not have to track all three phases.
        /// </summary>
        event EventHandler<CurrentEventArgs> ChargingCurrentHighestPhaseValueChanged;
        event EventHandler<CurrentEventArgs> ChargingCurrentL1Changed;
        event EventHandler<CurrentEventArgs> ChargingCurrentL2Changed;
        event EventHandler<CurrentEventArgs> ChargingCurrentL3Changed;
        event EventHandler<PowerEventArgs> ChargingPowerSumChanged;
        event EventHandler<PowerEventArgs> ChargingPowerL1Changed;
        event EventHandler<PowerEventArgs> ChargingPowerL2Changed;
        event EventHandler<PowerEventArgs> ChargingPowerL3Changed;
        event EventHandler<EnergyEventArgs> EnergyConsumptionTotalChanged;
        event EventHandler<ConnectedEventArgs> ConnectedChanged;
        /// <summary>
        /// These three error events line up with the three setters in IElectricMeterErrorState.
        /// </summary>
        event EventHandler<ElectricMeterErrorEventArgs> ElectricMeterErrorChanged;
        event EventHandler<ElectricMeterCommErrorEventArgs> CommErrorChanged;
        event EventHandler<ElectricMeterReachableErrorEventArgs> ReachableErrorChanged;
    }
}

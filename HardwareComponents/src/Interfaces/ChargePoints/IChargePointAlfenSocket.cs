/*
 * Declares a charge point socket that mixes control commands with meter-style readings. Its events
 * cover status, car connection and operating state, as well as summed, highest-phase and per-phase
 * current, per-phase power and total energy, the same set IElectricMeter publishes. Unlike
 * IChargePointCore it has no Modbus connection methods. Instead it is prepared with a scheduler
 * and asked to check availability.
 */
using System;
using System.Threading.Tasks;
using HardwareComponents.ChargePoints;
using HardwareComponents.Events.ChargePoints;
using HardwareComponentsShared.Events;

namespace HardwareComponents.Interfaces.ChargePoints
{
    public interface IChargePointAlfenSocket : IDisposable
    {
        /// <summary>
        /// Has a setter here, whereas IChargePointCore only exposes a getter, so limits can be
        /// pushed in from outside.
        /// </summary>
        CurrentLimits LoadCurrentLimits { get; set; }

        /// <summary>
        /// No other member takes a scheduler, so this is the only way one reaches the socket.
        /// </summary>
        void PrepareBeforeConnection(Schedulers.IScheduler scheduler);
        void CheckChargePointAvailability();

        Task SwitchInterruptionState(InterruptionState state);

        Task SetChargingCurrentSetpoint(UnitValues.CurrentValue setpoint);

        Task SwitchNumberOfPhases(SelectablePhases phases);

        /// <summary>
        /// Same signature as IElectricMeter.SetEnergyConsumptionTotal; the socket reports the total
        /// only through EnergyConsumptionTotalChanged.
        /// </summary>
        void SetEnergyConsumptionTotal(UnitValues.EnergyValue value);

        event EventHandler<StatusEventArgs> StatusChanged;
        event EventHandler<CarConnectionEventArgs> CarConnectionChanged;
        event EventHandler<OperatingStateEventArgs> ChargingStateChanged;
        event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged;
        event EventHandler<CurrentEventArgs> ChargingCurrentSetpointChanged;
        event EventHandler<CurrentEventArgs> ChargingCurrentSumChanged;
        event EventHandler<CurrentEventArgs> ChargingCurrentHighestPhaseValueChanged;
        event EventHandler<CurrentEventArgs> ChargingCurrentL1Changed;
        event EventHandler<CurrentEventArgs> ChargingCurrentL2Changed;
        event EventHandler<CurrentEventArgs> ChargingCurrentL3Changed;
        event EventHandler<PowerEventArgs> ChargingPowerSumChanged;
        event EventHandler<PowerEventArgs> ChargingPowerL1Changed;
        event EventHandler<PowerEventArgs> ChargingPowerL2Changed;
        event EventHandler<PowerEventArgs> ChargingPowerL3Changed;
        event EventHandler<EnergyEventArgs> EnergyConsumptionTotalChanged;
        event EventHandler<NumberOfSelectablePhasesEventArgs> NumberOfPhasesChanged;
    }
}

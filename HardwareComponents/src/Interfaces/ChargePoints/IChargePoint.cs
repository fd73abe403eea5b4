/*
 * Defines the contract for a charge point driven over Modbus: identity and current limits, type
 * and phase-rotation queries, connection setup, asynchronous commands, and a large set of events
 * through which readings and state are published. Commands return a Task without a result, so
 * callers await completion of the device work rather than receive a value. Implementations are
 * IDisposable and release their resources through Dispose.
 */
using System;
using HardwareComponents.ChargePoints;
using HardwareComponents.Extensions;
using HardwareComponents.Events.ChargePoints;
using HardwareComponentsShared.DataTypes;
using HardwareComponentsShared.Events;
using ModbusCommunicationManager;
using ModbusCommunicationManager.Interfaces;
using Schedulers;
using System.Threading.Tasks;
using UnitValues;
using HardwareComponentsShared;

namespace HardwareComponents.Interfaces.ChargePoints
{
    public interface IChargePoint : IDisposable
    {
        #region Properties

        string FullName { get; }

        /// <summary>
        /// The address passed with every register call; SocketSpecific builds it from a byte client
        /// address.
        /// </summary>
        ModbusIndividualAddress ClientId { get; }

        /// <summary>
        /// Only a getter is required here, so how the limits are set is left to implementations.
        /// </summary>
        CurrentLimits LoadCurrentLimits { get; }

        #endregion

        #region Methods

        Type GetChargePointType( );

        Type GetElectricMeterType( );

        PhaseRotation GetPhaseRotation( );

        void InitModbusConnection( IModbusCommunicationManager commManager );

        void StartConnecting( );

        void StopConnecting( );

        Task SwitchOperationState( OperatingState state );

        Task SwitchInterruptionState( InterruptionState state );

        Task UnlockCarConnection( );

        /// <summary>
        /// SocketSpecific, which has the same method, rejects NaN and values outside 0 to 32 A by
        /// logging and reporting an error instead of throwing.
        /// </summary>
        Task SetChargingCurrentSetpoint( CurrentValue setpoint );

        /// <summary>
        /// Only P1 and P3, with the values 1 and 3, are defined; SocketSpecific throws
        /// ArgumentOutOfRangeException for any other value.
        /// </summary>
        Task SwitchNumberOfPhases( SelectablePhases phases );

        /// <summary>
        /// SocketSpecific implements this as a method that ignores the value.
        /// </summary>
        void SetEnergyConsumptionTotal( EnergyValue value );

        #endregion

        #region Events and delegates

        /// <summary>
        /// SocketSpecific, which declares the same event, throws NotSupportedException when a
        /// handler is added or removed.
        /// </summary>
        event EventHandler<FaultStateEventArgs> FaultStateChanged;
        event EventHandler<StatusEventArgs> StatusChanged;
        event EventHandler<CarConnectionEventArgs> CarConnectionChanged;
        event EventHandler<OperatingStateEventArgs> ChargingStateChanged;
        event EventHandler<ChargingCompletedStateEventArgs> ChargingCompletedStateChanged;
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
        event EventHandler<EnergyEventArgs> EnergyConsumptionLastChargeChanged;
        event EventHandler<EnergyEventArgs> EnergyConsumptionTotalChanged;
        event EventHandler<TimeSpanEventArgs> TimeStampStartChargingChanged;
        event EventHandler<TimeSpanEventArgs> TimeStampEndChargingChanged;
        event EventHandler<TimeSpanEventArgs> LastChargingDurationChanged;
        event EventHandler<CarIDEventArgs> CarIDChanged;
        event EventHandler<SerialNumberEventArgs> SerialNumberChanged;
        event EventHandler<FirmwareVersionEventArgs> FirmwareVersionChanged;
        event EventHandler<TemperatureEventArgs> InternalTemperatureChanged;
        event EventHandler<TemperatureWarningEventArgs> TemperatureWarningChanged;
        event EventHandler<RFIDEventArgs> RFIDTagChanged;
        event EventHandler<ConnectedEventArgs> ConnectedChanged;
        /// <summary>
        /// Carries a SelectablePhasesState, which besides P1 and P3 also has SwitchingToP1 and
        /// SwitchingToP3.
        /// </summary>
        event EventHandler<NumberOfSelectablePhasesEventArgs> NumberOfPhasesChanged;
        event EventHandler<ContactorEventArgs> SwitchContactorSignal;

        #endregion
    }
}

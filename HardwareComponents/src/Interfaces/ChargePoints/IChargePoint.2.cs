/*
 * Declares the core contract for a charge point reached over Modbus. An implementation takes a
 * communication manager, starts or stops connecting, and accepts asynchronous commands for
 * operating state, interruption, current setpoint, phase count and unlocking. Every piece of state
 * it holds is published only through change events. The two delegates at the end wrap a read or a
 * write of the charging current as a function, and IChargingCurrentSetpointZeroCurrentManager
 * receives them instead of device access of its own.
 */
using System;
using System.Threading.Tasks;
using HardwareComponents.ChargePoints;
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Events.ElectricMeters;
using HardwareComponentsShared;
using HardwareComponentsShared.Events;
using ModbusCommunicationManager;
using ModbusCommunicationManager.Interfaces;

namespace HardwareComponents.Interfaces.ChargePoints
{
    public interface IChargePointCore : IDisposable
    {
        #region EventHandling

        event EventHandler<FaultStateEventArgs> FaultStateChanged;
        event EventHandler<StatusEventArgs> StatusChanged;
        event EventHandler<CarConnectionEventArgs> CarConnectionChanged;
        event EventHandler<OperatingStateEventArgs> ChargingStateChanged;
        event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged;
        event EventHandler<CurrentEventArgs> ChargingCurrentSetpointChanged;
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
        event EventHandler<NumberOfSelectablePhasesEventArgs> NumberOfPhasesChanged;
        event EventHandler<ContactorEventArgs> SwitchContactorSignal;

        #endregion EventHandling

        #region Properties

        string FullName { get; }

        ModbusIndividualAddress ClientId { get; }
        /// <summary>
        /// Read-only here, while IChargePointAlfenSocket declares the same property with a setter.
        /// </summary>
        CurrentLimits LoadCurrentLimits { get; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// None of the connection methods takes a parameter, so the communication manager has to be
        /// handed in here before StartConnecting.
        /// </summary>
        void InitModbusConnection(IModbusCommunicationManager commManager);
        void StartConnecting();
        void StopConnecting();

        /// <summary>
        /// The commands return a bare Task, so the new state can only be observed through the
        /// matching event, for example ChargingStateChanged after SwitchOperationState.
        /// </summary>
        Task SwitchOperationState(OperatingState state);

        Task SwitchInterruptionState(InterruptionState state);
        Task UnlockCarConnection();

        Task SetChargingCurrentSetpoint(UnitValues.CurrentValue setpoint);

        Task SwitchNumberOfPhases(SelectablePhases phases);

        #endregion Methods
    }

    /// <summary>
    /// Read callback that returns the charging current as a CurrentValue.
    /// </summary>
    public delegate UnitValues.CurrentValue ReadChargingCurrent();
    /// <summary>
    /// Write callback that takes the value to write and returns a bool, which is what setpoint
    /// helpers receive back from the write.
    /// </summary>
    public delegate bool WriteChargingCurrent(UnitValues.CurrentValue value);
}

/*
 * Forms the shared base for charge point wrappers that add a grid interruption on top of an
 * existing IChargePoint. Every property, method and event that is not overridden is passed
 * straight to the wrapped instance in _base. A subclass therefore replaces only the interruption,
 * setpoint and operation members it needs to intercept. Events are forwarded by attaching the
 * caller's handler to the wrapped object itself, so those handlers receive whatever sender the
 * wrapped object supplies. The wrapper owns the wrapped instance and disposes it.
 */
using System;
using log4net;
using ModbusCommunicationManager;

namespace HardwareComponents.ChargePoints
{
    public abstract class GridInterruptableChargePointBase : Interfaces.ChargePoints.IGridInterruptableChargePoint
    {
        #region Members

        /// <summary>
        /// The wrapped charge point; set once in the constructor and the target of every forwarded
        /// call.
        /// </summary>
        protected readonly Interfaces.ChargePoints.IChargePoint _base;

        #endregion
        #region IChargePoint Wrapper

        /// <summary>
        /// Reads through to _base on every access, so it reflects the wrapped device's current
        /// value.
        /// </summary>
        public ModbusIndividualAddress ClientId => _base.ClientId;

        /// <summary>
        /// Set once in the constructor and protected, so subclasses log under the wrapped device's
        /// name.
        /// </summary>
        protected log4net.ILog Logger { get; }
        public string FullName => _base.FullName;
        /// <summary>
        /// Explicit interface implementation: it is reachable only through an IChargePoint
        /// reference, and it reads and writes the wrapped object's limits directly, bypassing any
        /// subclass logic.
        /// </summary>
        Interfaces.ChargePoints.CurrentLimits Interfaces.ChargePoints.IChargePoint.LoadCurrentLimits { get => _base.LoadCurrentLimits; set => _base.LoadCurrentLimits = value; }

        #endregion
        #region Constructor

        protected GridInterruptableChargePointBase(Interfaces.ChargePoints.IChargePoint baseChargePoint)
        {
            // Must come before the logger line, because FullName reads _base.
            _base = baseChargePoint;
            // The logger name joins the device's full name with a fixed suffix. It is computed
            // once here, so it keeps the name the device had at construction.
            Logger = LogManager.GetLogger(FullName + ": Grid-Interruption: ");
        }

        #endregion
        #region IChargePoint Wrapper

        /// <summary>
        /// Type queries report the wrapped object's types, not the wrapper's.
        /// </summary>
        public Type GetChargePointType()
        {
            return _base.GetChargePointType();
        }

        public Type GetElectricMeterType()
        {
            return _base.GetElectricMeterType();
        }

        /// <summary>
        /// Abstract, so each subclass supplies its own storage or forwarding for the grid state
        /// event.
        /// </summary>
        public abstract event EventHandler<Events.ChargePoints.InterruptionStateEventArgs> GridInterruptionStateChanged;

        /// <summary>
        /// Like the other pass-through events, add and remove go straight to the wrapped object,
        /// and the wrapper stores no handlers for them. Removing a handler must use the same
        /// delegate that was added.
        /// </summary>
        public virtual event EventHandler<Events.ChargePoints.FaultStateEventArgs> FaultStateChanged
        {
            add => _base.FaultStateChanged += value;
            remove => _base.FaultStateChanged -= value;
        }

        public virtual event EventHandler<Events.ChargePoints.StatusEventArgs> StatusChanged
        {
            add => _base.StatusChanged += value;
            remove => _base.StatusChanged -= value;
        }

        public virtual event EventHandler<Events.ChargePoints.CarConnectionEventArgs> CarConnectionChanged
        {
            add => _base.CarConnectionChanged += value;
            remove => _base.CarConnectionChanged -= value;
        }

        public virtual event EventHandler<Events.ChargePoints.OperatingStateEventArgs> ChargingStateChanged
        {
            add => _base.ChargingStateChanged += value;
            remove => _base.ChargingStateChanged -= value;
        }

        public virtual event EventHandler<Events.ChargePoints.ChargingCompletedStateEventArgs> ChargingCompletedStateChanged
        {
            add => _base.ChargingCompletedStateChanged += value;
            remove => _base.ChargingCompletedStateChanged -= value;
        }

        /// <summary>
        /// Virtual so subclasses can route device interruption reports through their own filter, as
        /// both wrappers in this namespace do.
        /// </summary>
        public virtual event EventHandler<Events.ChargePoints.InterruptionStateEventArgs> InterruptionStateChanged
        {
            add => _base.InterruptionStateChanged += value;
            remove => _base.InterruptionStateChanged -= value;
        }

        /// <summary>
        /// Virtual for subclasses that need to filter setpoint reports, such as hiding the resets
        /// made while an interruption is active.
        /// </summary>
        public virtual event EventHandler<Events.ChargingCurrentEventArgs> ChargingCurrentSetpointChanged
        {
            add => _base.ChargingCurrentSetpointChanged += value;
            remove => _base.ChargingCurrentSetpointChanged -= value;
        }

        public virtual event EventHandler<Events.ChargingCurrentEventArgs> ChargingCurrentSumChanged
        {
            add => _base.ChargingCurrentSumChanged += value;
            remove => _base.ChargingCurrentSumChanged -= value;
        }

        public virtual event EventHandler<Events.ChargingCurrentEventArgs> ChargingCurrentHighestPhaseValueChanged
        {
            add => _base.ChargingCurrentHighestPhaseValueChanged += value;
            remove => _base.ChargingCurrentHighestPhaseValueChanged -= value;
        }

        public virtual event EventHandler<Events.ChargingCurrentEventArgs> ChargingCurrentL1Changed
        {
            add => _base.ChargingCurrentL1Changed += value;
            remove => _base.ChargingCurrentL1Changed -= value;
        }

        public virtual event EventHandler<Events.ChargingCurrentEventArgs> ChargingCurrentL2Changed
        {
            add => _base.ChargingCurrentL2Changed += value;
            remove => _base.ChargingCurrentL2Changed -= value;
        }

        public virtual event EventHandler<Events.ChargingCurrentEventArgs> ChargingCurrentL3Changed
        {
            add => _base.ChargingCurrentL3Changed += value;
            remove => _base.ChargingCurrentL3Changed -= value;
        }

        public virtual event EventHandler<Events.ChargingPowerEventArgs> ChargingPowerSumChanged
        {
            add => _base.ChargingPowerSumChanged += value;
            remove => _base.ChargingPowerSumChanged -= value;
        }

        public virtual event EventHandler<Events.ChargingPowerEventArgs> ChargingPowerL1Changed
        {
            add => _base.ChargingPowerL1Changed += value;
            remove => _base.ChargingPowerL1Changed -= value;
        }

        public virtual event EventHandler<Events.ChargingPowerEventArgs> ChargingPowerL2Changed
        {
            add => _base.ChargingPowerL2Changed += value;
            remove => _base.ChargingPowerL2Changed -= value;
        }

        public virtual event EventHandler<Events.ChargingPowerEventArgs> ChargingPowerL3Changed
        {
            add => _base.ChargingPowerL3Changed += value;
            remove => _base.ChargingPowerL3Changed -= value;
        }

        public virtual event EventHandler<Events.ChargingEnergyEventArgs> ChargingEnergySumChanged
        {
            add => _base.ChargingEnergySumChanged += value;
            remove => _base.ChargingEnergySumChanged -= value;
        }

        public virtual event EventHandler<Events.ChargingEnergyEventArgs> ChargingEnergyL1Changed
        {
            add => _base.ChargingEnergyL1Changed += value;
            remove => _base.ChargingEnergyL1Changed -= value;
        }

        public virtual event EventHandler<Events.ChargingEnergyEventArgs> ChargingEnergyL2Changed
        {
            add => _base.ChargingEnergyL2Changed += value;
            remove => _base.ChargingEnergyL2Changed -= value;
        }

        public virtual event EventHandler<Events.ChargingEnergyEventArgs> ChargingEnergyL3Changed
        {
            add => _base.ChargingEnergyL3Changed += value;
            remove => _base.ChargingEnergyL3Changed -= value;
        }

        public virtual event EventHandler<Events.ChargePoints.EnergyConsumptionEventArgs> EnergyConsumptionLastChargeChanged
        {
            add => _base.EnergyConsumptionLastChargeChanged += value;
            remove => _base.EnergyConsumptionLastChargeChanged -= value;
        }

        public virtual event EventHandler<Events.ChargePoints.EnergyConsumptionEventArgs> TotalEnergyConsumptionChanged
        {
            add => _base.TotalEnergyConsumptionChanged += value;
            remove => _base.TotalEnergyConsumptionChanged -= value;
        }

        public virtual event EventHandler<Events.ChargePoints.TimeSpanEventArgs> TimeStampStartChargingChanged
        {
            add => _base.TimeStampStartChargingChanged += value;
            remove => _base.TimeStampStartChargingChanged -= value;
        }

        public virtual event EventHandler<Events.ChargePoints.TimeSpanEventArgs> TimeStampEndChargingChanged
        {
            add => _base.TimeStampEndChargingChanged += value;
            remove => _base.TimeStampEndChargingChanged -= value;
        }

        public virtual event EventHandler<Events.ChargePoints.TimeSpanEventArgs> LastChargingDurationChanged
        {
            add => _base.LastChargingDurationChanged += value;
            remove => _base.LastChargingDurationChanged -= value;
        }

        public virtual event EventHandler<Events.ChargePoints.CarIDEventArgs> CarIDChanged
        {
            add => _base.CarIDChanged += value;
            remove => _base.CarIDChanged -= value;
        }

        public virtual event EventHandler<Events.SerialNumberEventArgs> SerialNumberChanged
        {
            add => _base.SerialNumberChanged += value;
            remove => _base.SerialNumberChanged -= value;
        }

        public virtual event EventHandler<Events.FirmwareVersionEventArgs> FirmwareVersionChanged
        {
            add => _base.FirmwareVersionChanged += value;
            remove => _base.FirmwareVersionChanged -= value;
        }

        public virtual event EventHandler<Events.ChargePoints.TemperatureEventArgs> InternalTemperatureChanged
        {
            add => _base.InternalTemperatureChanged += value;
            remove => _base.InternalTemperatureChanged -= value;
        }

        public virtual event EventHandler<Events.ChargePoints.TemperatureWarningEventArgs> TemperatureWarningChanged
        {
            add => _base.TemperatureWarningChanged += value;
            remove => _base.TemperatureWarningChanged -= value;
        }

        public virtual event EventHandler<Events.ChargePoints.RFIDEventArgs> RFIDTagChanged
        {
            add => _base.RFIDTagChanged += value;
            remove => _base.RFIDTagChanged -= value;
        }

        /// <summary>
        /// Subclasses subscribe on _base directly rather than through this event, so their internal
        /// handler does not depend on outside subscribers.
        /// </summary>
        public virtual event EventHandler<Events.ChargePoints.ConnectedEventArgs> ConnectedChanged
        {
            add => _base.ConnectedChanged += value;
            remove => _base.ConnectedChanged -= value;
        }

        /// <summary>
        /// Disposes the wrapped object; overrides must detach their own _base handlers before
        /// calling this.
        /// </summary>
        public virtual void Dispose()
        {
            _base.Dispose();
        }

        /// <summary>
        /// Initialisation and connection control go to the wrapped object unchanged.
        /// </summary>
        public virtual void InitModbusConnection(IModbusCommunicationManager commManager)
        {
            _base.InitModbusConnection(commManager);
        }

        /// <summary>
        /// Pass-through setpoint write; an override can hold the value back instead of sending it.
        /// </summary>
        public virtual System.Threading.Tasks.Task SetChargingCurrentSetpoint(UnitValues.CurrentValue setpoint)
        {
            return _base.SetChargingCurrentSetpoint(setpoint);
        }

        public virtual void StartConnecting()
        {
            _base.StartConnecting();
        }

        public virtual void StopConnecting()
        {
            _base.StopConnecting();
        }

        /// <summary>
        /// Each subclass decides what a grid interruption does to the wrapped device.
        /// </summary>
        public abstract System.Threading.Tasks.Task SwitchGridInterruptionState(InterruptionState state);

        /// <summary>
        /// By default forwards the interruption unchanged; subclasses override it to combine the
        /// interruption with their own state or to record it.
        /// </summary>
        public virtual System.Threading.Tasks.Task SwitchInterruptionState(InterruptionState state)
        {
            return _base.SwitchInterruptionState(state);
        }

        /// <summary>
        /// By default forwards the state; an override may refuse some states, for example starting
        /// while a grid interruption is active.
        /// </summary>
        public virtual System.Threading.Tasks.Task SwitchOperationState(OperatingState state)
        {
            return _base.SwitchOperationState(state);
        }

        public virtual System.Threading.Tasks.Task UnlockCarConnection()
        {
            return _base.UnlockCarConnection();
        }

        #endregion
    }
}

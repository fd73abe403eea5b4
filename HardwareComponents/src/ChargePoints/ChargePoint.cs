/*
 * Wraps a charge point core and adds electric-meter readings to it. The meter is either an
 * external meter passed in or the core itself if it implements IElectricMeter, and either one is
 * wrapped with the configured phase rotation. Most events and commands pass straight through to
 * the core, and meter-based events go to the meter. For the highest-phase current, when the core
 * and the meter report different types, a simulation is created while anyone is subscribed, and
 * its output and the meter's output are gated by the meter's error state. Charging-completed
 * results and the energy used by the last charge are also derived here from meter, monitoring and
 * car-connection events.
 */
using System;
using System.Threading.Tasks;
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Events.ElectricMeters;
using HardwareComponents.ElectricMeters;
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponents.Interfaces.ElectricMeters;
using log4net;
using ErrorHandler.Interfaces;
using ErrorHandler.Errors.ExternalElectricMeter;
using ErrorHandler;
using HardwareComponentsShared;
using HardwareComponentsShared.DataTypes;
using ModbusCommunicationManager;
using ModbusCommunicationManager.Interfaces;
using UnitValues;

namespace HardwareComponents.ChargePoints
{
    public class ChargePoint : IChargePoint
    {
        /// <summary>
        /// Set at the end of Dispose(bool); the public Dispose() returns at once when it is already
        /// set, so a second call does nothing.
        /// </summary>
        private bool _disposed;
        private readonly ILog _logger;

        /// <summary>
        /// Not readonly because Dispose sets it to null; every property and event accessor that
        /// forwards to the core reads this field.
        /// </summary>
        private IChargePointCore _chargePointCore;
        /// <summary>
        /// Null when no external meter was given and the core does not implement IElectricMeter;
        /// the meter-based event accessors throw NotSupportedException in that case.
        /// </summary>
        private ElectricMeterWithPhaseRotation _electricMeter;
        private readonly PhaseRotation _phaseRotation;

        /// <summary>
        /// Factory for the highest-phase simulation, so a different simulation can be injected; the
        /// stored delegate instance also serves as the lock object for subscribing and
        /// unsubscribing to the highest-phase event.
        /// </summary>
        public delegate IHighestPhaseEqualsSetpointSimulation CreateHighestPhaseSimulationFunc(ILog logger);
        private readonly CreateHighestPhaseSimulationFunc _createSimulation;
        private IHighestPhaseEqualsSetpointSimulation _highestPhaseSimulation;
        /// <summary>
        /// Counts subscribers to the filtered highest-phase event; when it drops below 1, the
        /// simulation is unhooked and discarded.
        /// </summary>
        private int _numHighestPhaseSubscribers;

        /// <summary>
        /// Shared by the meter error handlers and the filters, and every access locks on this
        /// object. Its HasError decides whether simulated or measured values are passed on.
        /// </summary>
        private readonly IElectricMeterErrorState _electricMeterErrorState;

        /// <summary>
        /// Chosen once in the constructor: the filtered handler when an external meter is used,
        /// otherwise the handler that forwards every event.
        /// </summary>
        private readonly EventHandler<ChargingCompletedStateEventArgs> _chargingCompletedStateChangedCallback;

        /// <summary>
        /// Latest value produced by the simulation; OnElectricMeterError replays it when an
        /// internal meter error becomes active.
        /// </summary>
        private CurrentValue _lastSimulationHighestPhaseCurrent = null;

        /// <summary>
        /// Nullable so that the first car-connection event is never treated as a duplicate.
        /// </summary>
        private CarConnection? _lastCarConnection = null;
        private IChargingCompletedMonitoring _chargingCompletedMonitoring;

        /// <summary>
        /// Uses no external meter, phase rotation L123, the default simulation factory and no error
        /// delegate.
        /// </summary>
        public ChargePoint(IChargePointCore chargePointCore, IChargingCompletedMonitoring chargingCompletedMonitoring)
            : this(chargePointCore, null, PhaseRotation.L123, chargingCompletedMonitoring, (ILog logger) => new HighestPhaseEqualsSetpointSimulation(logger), null)
        {
        }

        public ChargePoint(IChargePointCore chargePointCore, IElectricMeter externalElectricMeter = null, PhaseRotation phaseRotation = PhaseRotation.L123, IChargingCompletedMonitoring chargingCompletedMonitoring = null, IExternalElectricMeterErrorDelegate externalElectricMeterErrorDelegate = null)
            : this(chargePointCore, externalElectricMeter, phaseRotation, chargingCompletedMonitoring, (ILog logger) => new HighestPhaseEqualsSetpointSimulation(logger), externalElectricMeterErrorDelegate)
        {
        }

        /// <summary>
        /// Full constructor that the other two call; every subscription that ChargePoint makes in
        /// its own setup is made here.
        /// </summary>
        public ChargePoint(IChargePointCore chargePointCore, IElectricMeter externalElectricMeter, PhaseRotation phaseRotation, IChargingCompletedMonitoring chargingCompletedMonitoring, CreateHighestPhaseSimulationFunc createSimulation, IExternalElectricMeterErrorDelegate externalElectricMeterErrorDelegate)
        {
            this._chargePointCore = chargePointCore;
            this._phaseRotation = phaseRotation;
            // FullName reads _chargePointCore, so the core must be assigned before the logger is
            // created.
            this._logger = LogManager.GetLogger(FullName + ": Integration: ");

            this._createSimulation = createSimulation;

            this._electricMeterErrorState = new ElectricMeterErrorState();
            this._externalElectricMeterErrorDelegate = externalElectricMeterErrorDelegate;

            _logger.Info("Checking electric meter configuration...");
            // With an external meter, the meter's error events are subscribed only in this branch,
            // so with the internal meter nothing in this class changes _electricMeterErrorState.
            if (externalElectricMeter != null)
            {
                _electricMeter = new ElectricMeterWithPhaseRotation(externalElectricMeter, phaseRotation);
                _logger.Info("  External electric meter detected: " + _electricMeter.GetType().FullName);

                // Both the simulation and the monitoring can report a charging-completed state, so
                // with an external meter the filtered handler picks one source by the meter's
                // error state.
                _chargingCompletedStateChangedCallback = OnChargingCompletedStateChanged_Filtered;

                _electricMeter.ElectricMeterErrorChanged += OnElectricMeterError;
                _electricMeter.CommErrorChanged += OnElectricMeterCommError;
                _electricMeter.ReachableErrorChanged += OnElectricMeterReachableError;
            }
            else
            {
                // The core counts as the internal meter only if it implements IElectricMeter;
                // otherwise _electricMeter stays null.
                IElectricMeter internalElectricMeter = _chargePointCore as IElectricMeter;

                _chargingCompletedStateChangedCallback = OnChargingCompletedStateChanged;

                _logger.Info("  Internal electric meter: " + (internalElectricMeter != null ? "" : "un") + "available");
                if (internalElectricMeter != null)
                {
                    _electricMeter = new ElectricMeterWithPhaseRotation(internalElectricMeter, phaseRotation);
                }
            }

            _chargingCompletedMonitoring = chargingCompletedMonitoring;
            // Without a meter, the monitoring is dropped and the constructor returns here, so no
            // car-connection, energy, interruption or monitoring handlers are subscribed.
            if (_electricMeter == null)
            {
                _logger.Warn("  Charging completed monitoring is disabled due to missing electric meter");
                _chargingCompletedMonitoring = null;
                return;
            }

            if (_electricMeter != null)
            {
                // The meter's energy total feeds both the forwarded total event and the
                // calculation of the last charge's energy.
                _electricMeter.EnergyConsumptionTotalChanged += OnEnergyConsumptionTotalChanged;
            }

            // Car-connection changes set the start point of a charge's energy and are forwarded to
            // the monitoring.
            _chargePointCore.CarConnectionChanged += OnCarConnectionChanged;

            // The monitoring receives the meter's highest-phase current directly, without the
            // error-state filter, and its results go through the callback chosen above.
            if (_chargingCompletedMonitoring != null)
            {
                _electricMeter.ChargingCurrentHighestPhaseValueChanged += ForwardCurrentToChargingCompletedMonitoring;

                _chargingCompletedMonitoring.ChargingCompletedStateChanged += _chargingCompletedStateChangedCallback;
                _chargePointCore.InterruptionStateChanged += ForwardInterruptionToChargingCompletedMonitoring;
            }
        }

        /// <summary>
        /// Ignores repeats of the last connection value. On Connected, it takes the last known
        /// energy total as the start of the new charge and reports zero energy for the last charge.
        /// Example: total 100 at connection gives start 100 and a reported 0.
        /// </summary>
        private void OnCarConnectionChanged(object unused, CarConnectionEventArgs args)
        {
            CarConnection newValue = args.Value;
            if (_lastCarConnection != null && _lastCarConnection == newValue)
            {
                return;
            }
            if (newValue == CarConnection.Connected)
            {
                // If no energy total has arrived yet, this is null, and
                // OnEnergyConsumptionTotalChanged then sets the start from the first total it
                // receives.
                _energyValueStartOfCharge = _lastEnergyValueTotal;
                _energyConsumptionLastChargeChanged?.Invoke(this, new HardwareComponentsShared.Events.EnergyEventArgs(EnergyValue.EnergyZero));
            }
            // Stored before forwarding, so OnEnergyConsumptionTotalChanged already sees Connected
            // and lets the stop value follow the total.
            _lastCarConnection = newValue;

            _chargingCompletedMonitoring?.UpdateCarConnection(newValue);
        }

        private void ForwardInterruptionToChargingCompletedMonitoring(object unused, InterruptionStateEventArgs args)
        {
            if (_chargingCompletedMonitoring == null)
                return;

            // Only Continued activates monitoring; every other interruption state makes it
            // inactive.
            MonitoringOperatingState monitoringState =
                args.Value == InterruptionState.Continued ? MonitoringOperatingState.Active : MonitoringOperatingState.Inactive;
            _chargingCompletedMonitoring.SetMonitoringState(monitoringState);
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // Suppresses finalization even though no finalizer is declared in this class,
            // following the standard dispose pattern.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// When disposing, the monitoring is deactivated, unsubscribed and disposed first, then the
        /// simulation is unhooked from the core, then the meter and finally the core are disposed
        /// and cleared. With disposing false, only the flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing) 
            {
                if (_chargingCompletedMonitoring != null)
                {
                    _chargingCompletedMonitoring.SetMonitoringState(MonitoringOperatingState.Inactive);
                    _chargingCompletedMonitoring.ChargingCompletedStateChanged -= _chargingCompletedStateChangedCallback;
                    if (_electricMeter != null)
                    {
                        _electricMeter.ChargingCurrentHighestPhaseValueChanged -= ForwardCurrentToChargingCompletedMonitoring;
                    }
                    _chargingCompletedMonitoring.Dispose();
                    _chargingCompletedMonitoring = null;
                }
                if (_highestPhaseSimulation != null)
                {
                    _chargePointCore.ChargingCurrentSetpointChanged -= ForwardCurrentSetpointToHighestPhaseSimulation;
                    _chargePointCore.ChargingStateChanged -= ForwardChargingStateToHighestPhaseSimulation;
                    _chargePointCore.CarConnectionChanged -= ForwardCarConnectionToHighestPhaseSimulation;

                    // The same callback instance chosen in the constructor is removed, which is
                    // why it is kept in a field instead of being recreated.
                    _highestPhaseSimulation.ChargingCompletedStateChanged -= _chargingCompletedStateChangedCallback;

                    _highestPhaseSimulation = null;
                }

                _electricMeter?.Dispose();
                _electricMeter = null;

                // After this, accessors that read _chargePointCore directly, such as FullName,
                // cannot be used.
                _chargePointCore?.Dispose();
                _chargePointCore = null;
            }
            _disposed = true;
        }

        // General
        public string FullName
        {
            get
            {
                return _chargePointCore.FullName;
            }
        }

        public ModbusIndividualAddress ClientId
        {
            get
            {
                return _chargePointCore.ClientId;
            }
        }

        public CurrentLimits LoadCurrentLimits
        {
            get
            {
                return _chargePointCore.LoadCurrentLimits;
            }
        }

        public Type GetChargePointType()
        {
            // Returns null once the core has been disposed.
            return _chargePointCore?.GetType();
        }

        public Type GetElectricMeterType()
        {
            // Returns null when there is no meter, so it differs from any non-null core type.
            return _electricMeter?.GetElectricMeterType();
        }

        public PhaseRotation GetPhaseRotation()
        {
            return _phaseRotation;
        }

        /// <summary>
        /// The core is initialised first. The meter is initialised separately only when the core
        /// and meter report different types; with no meter the null-conditional call does nothing.
        /// </summary>
        public void InitModbusConnection(IModbusCommunicationManager commManager)
        {
            _chargePointCore.InitModbusConnection(commManager);

            if (GetChargePointType() != GetElectricMeterType())
            {
                _electricMeter?.InitModbusConnection(commManager);
            }
        }

        public void StartConnecting()
        {
            // Monitoring is activated before the core starts connecting.
            _chargingCompletedMonitoring?.SetMonitoringState(MonitoringOperatingState.Active);

            _chargePointCore.StartConnecting();
            // Same type check as in InitModbusConnection, so a meter whose type matches the core's
            // is not started separately.
            if (GetChargePointType() != GetElectricMeterType())
            {
                _electricMeter?.StartConnecting();
            }
        }

        public void StopConnecting()
        {
            _chargePointCore.StopConnecting();
            if (GetChargePointType() != GetElectricMeterType())
            {
                _electricMeter?.StopConnecting();
            }
        }

        // Commands
        public Task SwitchOperationState(OperatingState state)
        {
            // Commands go straight to the core, and the caller gets the core's task.
            return _chargePointCore.SwitchOperationState(state);
        }

        public Task SwitchInterruptionState(InterruptionState state)
        {
            return _chargePointCore.SwitchInterruptionState(state);
        }

        public Task UnlockCarConnection()
        {
            return _chargePointCore.UnlockCarConnection();
        }

        public Task SetChargingCurrentSetpoint(CurrentValue setpoint)
        {
            return _chargePointCore.SetChargingCurrentSetpoint(setpoint);
        }

        public Task SwitchNumberOfPhases(SelectablePhases phases)
        {
            return _chargePointCore.SwitchNumberOfPhases(phases);
        }

        public void SetEnergyConsumptionTotal(EnergyValue value)
        {
            // Does nothing when there is no meter.
            _electricMeter?.SetEnergyConsumptionTotal(value);
        }

        // Events
        public event EventHandler<FaultStateEventArgs>? FaultStateChanged
        {
            // Handlers are attached to the core itself, so they receive the core, not this
            // ChargePoint, as sender.
            add { _chargePointCore.FaultStateChanged += value; }
            remove { _chargePointCore.FaultStateChanged -= value; }
        }
        public event EventHandler<StatusEventArgs>? StatusChanged
        {
            add { _chargePointCore.StatusChanged += value; }
            remove { _chargePointCore.StatusChanged -= value; }
        }
        public event EventHandler<CarConnectionEventArgs>? CarConnectionChanged
        {
            add { _chargePointCore.CarConnectionChanged += value; }
            remove { _chargePointCore.CarConnectionChanged -= value; }
        }
        public event EventHandler<OperatingStateEventArgs>? ChargingStateChanged
        {
            add { _chargePointCore.ChargingStateChanged += value; }
            remove { _chargePointCore.ChargingStateChanged -= value; }
        }
        /// <summary>
        /// A real field event, raised by both charging-completed handlers and by
        /// OnElectricMeterError.
        /// </summary>
        public event EventHandler<ChargingCompletedStateEventArgs>? ChargingCompletedStateChanged;
        public event EventHandler<InterruptionStateEventArgs>? InterruptionStateChanged
        {
            add { _chargePointCore.InterruptionStateChanged += value; }
            remove { _chargePointCore.InterruptionStateChanged -= value; }
        }
        public event EventHandler<HardwareComponentsShared.Events.CurrentEventArgs>? ChargingCurrentSetpointChanged
        {
            add { _chargePointCore.ChargingCurrentSetpointChanged += value; }
            remove { _chargePointCore.ChargingCurrentSetpointChanged -= value; }
        }
        public event EventHandler<HardwareComponentsShared.Events.CurrentEventArgs>? ChargingCurrentSumChanged
        {
            add {
                // Adding or removing a handler throws when there is no meter, so callers should
                // check GetElectricMeterType for null first.
                if (_electricMeter == null) throw new NotSupportedException("No electric meter available");
                _electricMeter.ChargingCurrentSumChanged += value;
            }
            remove
            {
                if (_electricMeter == null) throw new NotSupportedException("No electric meter available");
                _electricMeter.ChargingCurrentSumChanged -= value;
            }
        }

        /// <summary>
        /// Carries values from the simulation or the meter, whichever the error state allows, with
        /// the original source as sender.
        /// </summary>
        private event EventHandler<HardwareComponentsShared.Events.CurrentEventArgs>? FilteredChargingCurrentHighestPhaseChanged;
        public event EventHandler<HardwareComponentsShared.Events.CurrentEventArgs>? ChargingCurrentHighestPhaseValueChanged
        {
            add {
                // When core and meter types differ (including when there is no meter), subscribers
                // get the filtered stream; otherwise they attach directly to the meter's event.
                if (GetElectricMeterType() != GetChargePointType())
                {
                    // Serializes subscription changes so that only one simulation is created and
                    // the counter stays consistent.
                    lock (_createSimulation)
                    {
                        // Only the first subscriber creates the simulation and wires the core's
                        // setpoint, charging-state and car-connection events into it; later
                        // subscribers are only added and counted.
                        if (_highestPhaseSimulation == null)
                        {
                            _highestPhaseSimulation = _createSimulation(_logger);

                            _chargePointCore.ChargingCurrentSetpointChanged += ForwardCurrentSetpointToHighestPhaseSimulation;
                            _chargePointCore.ChargingStateChanged += ForwardChargingStateToHighestPhaseSimulation;
                            _chargePointCore.CarConnectionChanged += ForwardCarConnectionToHighestPhaseSimulation;

                            // The simulation's charging-completed results go through the same
                            // callback as the monitoring's, so the filtered handler can choose
                            // between them.
                            _highestPhaseSimulation.ChargingCompletedStateChanged += _chargingCompletedStateChangedCallback;
                            _highestPhaseSimulation.ChargingCurrentHighestPhaseValueChanged += FilterSimulationHighestPhase;

                            // The meter's highest-phase value also feeds the filtered event,
                            // through its own error-state gate.
                            if (_electricMeter != null)
                                _electricMeter.ChargingCurrentHighestPhaseValueChanged += FilterElectricMeterHighestPhase;
                        }
                        FilteredChargingCurrentHighestPhaseChanged += value;
                        ++_numHighestPhaseSubscribers;
                    }
                }
                else
                {
                    _electricMeter.ChargingCurrentHighestPhaseValueChanged += value;
                }
            }
            remove
            {
                if (GetElectricMeterType() != GetChargePointType())
                {
                    lock (_createSimulation)
                    {
                        // Removing before any subscription was made returns without touching the
                        // counter.
                        if (_highestPhaseSimulation == null)
                        {
                            return;
                        }
                        FilteredChargingCurrentHighestPhaseChanged -= value;

                        --_numHighestPhaseSubscribers;
                        // Example: two subscribers give count 2; the first removal leaves 1 and
                        // keeps the simulation; the second leaves 0 and unhooks everything, so a
                        // later add creates a fresh simulation through the factory.
                        if (_numHighestPhaseSubscribers < 1)
                        {
                            _chargePointCore.ChargingCurrentSetpointChanged -= ForwardCurrentSetpointToHighestPhaseSimulation;
                            _chargePointCore.ChargingStateChanged -= ForwardChargingStateToHighestPhaseSimulation;
                            _chargePointCore.CarConnectionChanged -= ForwardCarConnectionToHighestPhaseSimulation;

                            _highestPhaseSimulation.ChargingCompletedStateChanged -= _chargingCompletedStateChangedCallback;
                            _highestPhaseSimulation.ChargingCurrentHighestPhaseValueChanged -= FilterSimulationHighestPhase;

                            _highestPhaseSimulation = null;

                            if (_electricMeter != null)
                                _electricMeter.ChargingCurrentHighestPhaseValueChanged -= FilterElectricMeterHighestPhase;
                        }
                    }
                }
                else
                {
                    _electricMeter.ChargingCurrentHighestPhaseValueChanged -= value;
                }
            }
        }


        public event EventHandler<HardwareComponentsShared.Events.CurrentEventArgs>? ChargingCurrentL1Changed
        {
            add
            {
                // Same guard as the other meter-based events: there is no fallback when the meter
                // is absent.
                if (_electricMeter == null) throw new NotSupportedException("No electric meter available");
                _electricMeter.ChargingCurrentL1Changed += value;
            }
            remove
            {
                if (_electricMeter == null) throw new NotSupportedException("No electric meter available");
                _electricMeter.ChargingCurrentL1Changed -= value;
            }
        }
        public event EventHandler<HardwareComponentsShared.Events.CurrentEventArgs>? ChargingCurrentL2Changed
        {
            add
            {
                if (_electricMeter == null) throw new NotSupportedException("No electric meter available");
                _electricMeter.ChargingCurrentL2Changed += value;
            }
            remove
            {
                if (_electricMeter == null) throw new NotSupportedException("No electric meter available");
                _electricMeter.ChargingCurrentL2Changed -= value;
            }
        }
        public event EventHandler<HardwareComponentsShared.Events.CurrentEventArgs>? ChargingCurrentL3Changed
        {
            add
            {
                if (_electricMeter == null) throw new NotSupportedException("No electric meter available");
                _electricMeter.ChargingCurrentL3Changed += value;
            }
            remove
            {
                if (_electricMeter == null) throw new NotSupportedException("No electric meter available");
                _electricMeter.ChargingCurrentL3Changed -= value;
            }
        }
        public event EventHandler<HardwareComponentsShared.Events.PowerEventArgs>? ChargingPowerSumChanged
        {
            add
            {
                if (_electricMeter == null) throw new NotSupportedException("No electric meter available");
                _electricMeter.ChargingPowerSumChanged += value;
            }
            remove
            {
                if (_electricMeter == null) throw new NotSupportedException("No electric meter available");
                _electricMeter.ChargingPowerSumChanged -= value;
            }
        }
        public event EventHandler<HardwareComponentsShared.Events.PowerEventArgs>? ChargingPowerL1Changed
        {
            add
            {
                if (_electricMeter == null) throw new NotSupportedException("No electric meter available");
                _electricMeter.ChargingPowerL1Changed += value;
            }
            remove
            {
                if (_electricMeter == null) throw new NotSupportedException("No electric meter available");
                _electricMeter.ChargingPowerL1Changed -= value;
            }
        }
        public event EventHandler<HardwareComponentsShared.Events.PowerEventArgs>? ChargingPowerL2Changed
        {
            add
            {
                if (_electricMeter == null) throw new NotSupportedException("No electric meter available");
                _electricMeter.ChargingPowerL2Changed += value;
            }
            remove
            {
                if (_electricMeter == null) throw new NotSupportedException("No electric meter available");
                _electricMeter.ChargingPowerL2Changed -= value;
            }
        }
        public event EventHandler<HardwareComponentsShared.Events.PowerEventArgs>? ChargingPowerL3Changed
        {
            add
            {
                if (_electricMeter == null) throw new NotSupportedException("No electric meter available");
                _electricMeter.ChargingPowerL3Changed += value;
            }
            remove
            {
                if (_electricMeter == null) throw new NotSupportedException("No electric meter available");
                _electricMeter.ChargingPowerL3Changed -= value;
            }
        }

        /// <summary>
        /// Raised by this class from the energy calculation, not by the meter; the accessors only
        /// require that a meter exists.
        /// </summary>
        private event EventHandler<HardwareComponentsShared.Events.EnergyEventArgs>? _energyConsumptionLastChargeChanged;
        public event EventHandler<HardwareComponentsShared.Events.EnergyEventArgs>? EnergyConsumptionLastChargeChanged
        {
            add
            {
                if (_electricMeter == null) throw new NotSupportedException("No electric meter available");
                _energyConsumptionLastChargeChanged += value;
            }
            remove
            {
                if (_electricMeter == null) throw new NotSupportedException("No electric meter available");
                _energyConsumptionLastChargeChanged -= value;
            }
        }
        /// <summary>
        /// Backing event for the forwarded energy total, raised in OnEnergyConsumptionTotalChanged
        /// before the last-charge value is recalculated.
        /// </summary>
        private event EventHandler<HardwareComponentsShared.Events.EnergyEventArgs>? _energyConsumptionTotalChanged;
        public event EventHandler<HardwareComponentsShared.Events.EnergyEventArgs>? EnergyConsumptionTotalChanged
        {
            add
            {
                if (_electricMeter == null) throw new NotSupportedException("No electric meter available");
                _energyConsumptionTotalChanged += value;
            }
            remove
            {
                if (_electricMeter == null) throw new NotSupportedException("No electric meter available");
                _energyConsumptionTotalChanged -= value;
            }
        }
        public event EventHandler<TimeSpanEventArgs>? TimeStampStartChargingChanged
        {
            add { _chargePointCore.TimeStampStartChargingChanged += value; }
            remove { _chargePointCore.TimeStampStartChargingChanged -= value; }
        }
        public event EventHandler<TimeSpanEventArgs>? TimeStampEndChargingChanged
        {
            add { _chargePointCore.TimeStampEndChargingChanged += value; }
            remove { _chargePointCore.TimeStampEndChargingChanged -= value; }
        }

        public event EventHandler<TimeSpanEventArgs>? LastChargingDurationChanged
        {
            add { _chargePointCore.LastChargingDurationChanged += value; }
            remove { _chargePointCore.LastChargingDurationChanged -= value; }
        }
        public event EventHandler<CarIDEventArgs>? CarIDChanged
        {
            add { _chargePointCore.CarIDChanged += value; }
            remove { _chargePointCore.CarIDChanged -= value; }
        }
        public event EventHandler<HardwareComponentsShared.Events.SerialNumberEventArgs>? SerialNumberChanged
        {
            add { _chargePointCore.SerialNumberChanged += value; }
            remove { _chargePointCore.SerialNumberChanged -= value; }
        }
        public event EventHandler<HardwareComponentsShared.Events.FirmwareVersionEventArgs>? FirmwareVersionChanged
        {
            add { _chargePointCore.FirmwareVersionChanged += value; }
            remove { _chargePointCore.FirmwareVersionChanged -= value; }
        }
        public event EventHandler<TemperatureEventArgs>? InternalTemperatureChanged
        {
            add { _chargePointCore.InternalTemperatureChanged += value; }
            remove { _chargePointCore.InternalTemperatureChanged -= value; }
        }
        public event EventHandler<TemperatureWarningEventArgs>? TemperatureWarningChanged
        {
            add { _chargePointCore.TemperatureWarningChanged += value; }
            remove { _chargePointCore.TemperatureWarningChanged -= value; }
        }
        public event EventHandler<RFIDEventArgs>? RFIDTagChanged
        {
            add { _chargePointCore.RFIDTagChanged += value; }
            remove { _chargePointCore.RFIDTagChanged -= value; }
        }

        public event EventHandler<HardwareComponentsShared.Events.ConnectedEventArgs>? ConnectedChanged
        {
            add { _chargePointCore.ConnectedChanged += value; }
            remove { _chargePointCore.ConnectedChanged -= value; }
        }

        public event EventHandler<NumberOfSelectablePhasesEventArgs>? NumberOfPhasesChanged
        {
            add { _chargePointCore.NumberOfPhasesChanged += value; }
            remove { _chargePointCore.NumberOfPhasesChanged -= value; }
        }

        public event EventHandler<ContactorEventArgs>? SwitchContactorSignal
        {
            add { _chargePointCore.SwitchContactorSignal += value; }
            remove { _chargePointCore.SwitchContactorSignal -= value; }
        }

        /// <summary>
        /// Forwards every charging-completed result with this ChargePoint as sender; used when
        /// there is no external meter.
        /// </summary>
        protected virtual void OnChargingCompletedStateChanged(object sender, ChargingCompletedStateEventArgs args)
        {
            ChargingCompletedStateChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Used with an external meter. It passes the simulation's results only while the meter has
        /// an error, and the monitoring's results only while it has none. Any other sender is
        /// dropped. Example: HasError true and the monitoring reports a state, so nothing is
        /// raised.
        /// </summary>
        protected virtual void OnChargingCompletedStateChanged_Filtered(object sender, ChargingCompletedStateEventArgs args)
        {
            // A null sender cannot be attributed to either source, so it is logged and dropped.
            if (sender == null)
            {
                _logger.Fatal("Charging completed event is called with sender == null - this should not be happen!");
                return;
            }
            else
            {
                // Locks on the same object as the error handlers, so the error state cannot change
                // during the check.
                lock (_electricMeterErrorState)
                {
                    if (!((sender is IHighestPhaseEqualsSetpointSimulation && _electricMeterErrorState.HasError)
                        || (sender is IChargingCompletedMonitoring && !_electricMeterErrorState.HasError)))
                    {
                        return;
                    }
                }
            }
            ChargingCompletedStateChanged?.Invoke(this, args);
        }

        private void ForwardCurrentToChargingCompletedMonitoring(object unused, HardwareComponentsShared.Events.CurrentEventArgs args)
        {
            // The monitoring always gets the meter's raw value, whatever the error state.
            _chargingCompletedMonitoring?.UpdateCurrentValue(args.Value);
        }

        private void ForwardChargingStateToHighestPhaseSimulation(object unused, OperatingStateEventArgs args)
        {
            _highestPhaseSimulation?.UpdateChargingState(args.Value);
        }

        private void ForwardCurrentSetpointToHighestPhaseSimulation(object unused, HardwareComponentsShared.Events.CurrentEventArgs args)
        {
            _highestPhaseSimulation?.UpdateChargingCurrentSetpoint(args.Value);
        }

        private void ForwardCarConnectionToHighestPhaseSimulation(object unused, CarConnectionEventArgs args)
        {
            _highestPhaseSimulation?.UpdateCarConnection(args.Value);
        }

        private void FilterSimulationHighestPhase(object sender, HardwareComponentsShared.Events.CurrentEventArgs args)
        {
            // Recorded before the error check, so a value produced while the meter was working is
            // still available for replay when an error occurs.
            _lastSimulationHighestPhaseCurrent = args.Value;
            lock (_electricMeterErrorState)
            {
                if (!_electricMeterErrorState.HasError)
                {
                    return;
                }
            }
            // Simulated values reach subscribers only while the meter reports an error.
            FilteredChargingCurrentHighestPhaseChanged?.Invoke(sender, args);
        }

        private void FilterElectricMeterHighestPhase(object sender, HardwareComponentsShared.Events.CurrentEventArgs args)
        {
            lock (_electricMeterErrorState)
            {
                // Measured values are suppressed while the meter reports an error, so the two
                // sources never pass at the same time.
                if (_electricMeterErrorState.HasError)
                {
                    return;
                }
            }
            FilteredChargingCurrentHighestPhaseChanged?.Invoke(sender, args);
        }

        /// <summary>
        /// Forwards the total first, then updates the charge values. The start is reset if it is
        /// unknown or above the new total. The stop follows the total while the car is connected,
        /// or takes the first value. The reported value is stop minus start. Example: connect at
        /// 100; totals 105 and 112 give 5 and 12; after disconnecting, a total of 113 still reports
        /// 12.
        /// </summary>
        private void OnEnergyConsumptionTotalChanged(object sender, HardwareComponentsShared.Events.EnergyEventArgs args)
        {
            _energyConsumptionTotalChanged?.Invoke(this, args);

            _lastEnergyValueTotal = args.Value;
            if (_energyValueStartOfCharge == null || _energyValueStartOfCharge > args.Value)
            {
                _energyValueStartOfCharge = args.Value;
            }
            if (_energyValueStopOfCharge == null || _lastCarConnection == CarConnection.Connected)
            {
                _energyValueStopOfCharge = args.Value;
            }
            var lastChargingValue = _energyValueStopOfCharge - _energyValueStartOfCharge;
            _energyConsumptionLastChargeChanged?.Invoke(this, new HardwareComponentsShared.Events.EnergyEventArgs(lastChargingValue));
        }

        /// <summary>
        /// Most recent energy total; OnCarConnectionChanged copies it into the start value when a
        /// car connects.
        /// </summary>
        EnergyValue _lastEnergyValueTotal;
        private EnergyValue _energyValueStopOfCharge;
        private EnergyValue _energyValueStartOfCharge;
        /// <summary>
        /// Optional; every call on it is null-conditional, so without it errors are only recorded
        /// in _electricMeterErrorState.
        /// </summary>
        private readonly IExternalElectricMeterErrorDelegate? _externalElectricMeterErrorDelegate;

        /// <summary>
        /// Records the reachability error in the shared state, then sets or unsets NotReachable on
        /// the delegate. Unlike OnElectricMeterError, it does not replay the simulated value.
        /// </summary>
        private void OnElectricMeterReachableError(object unused, ElectricMeterReachableErrorEventArgs args)
        {
            lock (_electricMeterErrorState)
            {
                _electricMeterErrorState.SetNotReachableError(args.IsActive);
            }
            if (args.IsActive)
            {
                _externalElectricMeterErrorDelegate?.SetError(FunctionUnspecificErrors.NotReachable);
            }
            else
            {
                _externalElectricMeterErrorDelegate?.UnsetError(FunctionUnspecificErrors.NotReachable);
            }
        }

        private void OnElectricMeterCommError(object unused, ElectricMeterCommErrorEventArgs args)
        {
            // Communication errors are stored per identifier in the shared state.
            lock (_electricMeterErrorState)
            {
                _electricMeterErrorState.SetCommErrorByIdentifier(args.Identifier, args.IsActive);
            }
            // A communication error is keyed by its identifier. Clearing it reports NoError for the
            // same identifier instead of unsetting a separate error.
            _externalElectricMeterErrorDelegate?.SetError(
                ErrorToOperationRelationship.Read,
                args.IsActive ? ErrorHandler.Errors.FunctionSpecificErrors.Communication : ErrorHandler.Errors.FunctionSpecificErrors.NoError,
                args.Identifier);
        }

        /// <summary>
        /// Records the internal error. When it becomes active and the simulation has produced a
        /// value, that value is replayed at once with ChargingActive, so subscribers switch to
        /// simulated data without waiting for the next simulation event. Either way, the error
        /// delegate is then set or unset.
        /// </summary>
        private void OnElectricMeterError(object unused, ElectricMeterErrorEventArgs args)
        {
            lock (_electricMeterErrorState)
            {
                _electricMeterErrorState.SetInternalError(args.IsActive);
            }

            if (args.IsActive)
            {
                if (_lastSimulationHighestPhaseCurrent != null)
                {
                    // Raised with the simulation as sender, matching what
                    // FilterSimulationHighestPhase passes on.
                    FilteredChargingCurrentHighestPhaseChanged?.Invoke(_highestPhaseSimulation, new HardwareComponentsShared.Events.CurrentEventArgs(_lastSimulationHighestPhaseCurrent));
                    // Raised directly on the public event, without going through the filtered
                    // callback, and with the simulation as sender instead of this ChargePoint.
                    ChargingCompletedStateChanged?.Invoke(_highestPhaseSimulation, new ChargingCompletedStateEventArgs(ChargingCompletedState.ChargingActive));
                }
                _externalElectricMeterErrorDelegate?.SetError(FunctionUnspecificErrors.ComponentSpecificError);
            }
            else
            {
                _externalElectricMeterErrorDelegate?.UnsetError(FunctionUnspecificErrors.ComponentSpecificError);
            }
        }
    }
}

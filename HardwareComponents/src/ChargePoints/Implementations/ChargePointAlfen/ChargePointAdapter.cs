/*
 * Presents one charging socket as a single charge point and electric meter by handing each member
 * to one of three collaborators: a Modbus connector for connection lifecycle and connection
 * events, a general component for device-wide readings such as serial number, firmware and
 * internal temperature, and a socket component for current, power, energy, phase and interruption
 * data and commands. Most events are forwarded by attaching subscribers straight to the
 * collaborator's event, so the adapter keeps no handler list of its own. The exception is the
 * temperature warning, which it derives from the general component's temperature readings. Members
 * with no backing collaborator throw NotSupportedException, and for events this happens at
 * subscription time.
 */
using System;
using System.Threading.Tasks;
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Events.ElectricMeters;
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponents.Interfaces.ElectricMeters;
using HardwareComponentsShared;
using HardwareComponentsShared.Events;
using log4net;
using ModbusCommunicationManager;
using ModbusCommunicationManager.Interfaces;
using UnitValues;

namespace HardwareComponents.ChargePoints.Implementations.ChargePointAlfen
{
    /// <summary>
    /// Holds no measured state itself; apart from the private temperature-warning event, everything
    /// readable or observable lives in the connector, general component or socket passed to the
    /// constructor.
    /// </summary>
    public sealed class ChargePointAdapter : IChargePointCore, IDisposable, IElectricMeter
    {
        private readonly ILog _logger;
        private readonly IMultiChargePointAlfenConnector _modbusConnector;
        private readonly IChargePointAlfenGeneral _general;
        private readonly IChargePointAlfenSocket _socket;

        public string FullName { get; }

        public ModbusIndividualAddress ClientId { get; }

        /// <summary>
        /// Read only by the temperature handler, which compares each reading against Max and Min.
        /// </summary>
        private readonly TemperatureWarningLimits _temperatureLimits;

        /// <summary>
        /// The value is stored on the socket, not here, so reading it returns whatever the socket
        /// currently holds.
        /// </summary>
        public CurrentLimits LoadCurrentLimits
        {
            get => _socket.LoadCurrentLimits;
            set => _socket.LoadCurrentLimits = value;
        }

        public ChargePointAdapter(
            ChargePointParameters p,
            IMultiChargePointAlfenConnector modbusConnector,
            IChargePointAlfenGeneral general,
            IChargePointAlfenSocket socket)
        {
            ClientId = p.ClientId;
            // Gives each slot a distinct name, for example the type's full name followed by "[2]"
            // for slot 2. The same string, plus ": ", names the logger, so log lines from
            // different slots can be told apart.
            FullName = GetType().FullName + "[" + p.Slot + "]";
            _logger = LogManager.GetLogger(FullName + ": ");
            _modbusConnector = modbusConnector;
            _general = general;
            _socket = socket;
            _temperatureLimits = p.TempLimits;

            // Must stay after _socket is assigned, because the setter writes straight through to
            // the socket; moving it earlier would dereference a null field.
            LoadCurrentLimits = p.CurrentLimits;
        }

        /// <summary>
        /// Passes this socket's ClientId to the connector's SignalDispose; the general component
        /// and socket are not touched here.
        /// </summary>
        public void Dispose() => _modbusConnector.SignalDispose(ClientId);

        public void InitModbusConnection(IModbusCommunicationManager commManager) => _modbusConnector.InitModbusConnection(commManager);

        public void StartConnecting() => _modbusConnector.StartConnecting();

        public void StopConnecting() => _modbusConnector.StopConnecting();

        public void SetEnergyConsumptionTotal(EnergyValue value) => _socket.SetEnergyConsumptionTotal(value);

        /// <summary>
        /// Operation-state switching and unlocking are not supported by this adapter; callers get
        /// NotSupportedException from the call itself, not from the returned task.
        /// </summary>
        public Task SwitchOperationState(OperatingState state) => throw new NotSupportedException();
        public Task SwitchInterruptionState(InterruptionState state) => _socket.SwitchInterruptionState(state);
        public Task UnlockCarConnection() => throw new NotSupportedException();
        public Task SetChargingCurrentSetpoint(CurrentValue setpoint) => _socket.SetChargingCurrentSetpoint(setpoint);
        public Task SwitchNumberOfPhases(SelectablePhases phases) => _socket.SwitchNumberOfPhases(phases);

        /// <summary>
        /// Subscribing throws, so code that attaches to every event of the interface must skip this
        /// one and the others below that throw.
        /// </summary>
        public event EventHandler<FaultStateEventArgs> FaultStateChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }
        /// <summary>
        /// Handlers are attached directly to the socket's event, so subscribers receive whatever
        /// sender the socket passes, not necessarily this adapter.
        /// </summary>
        public event EventHandler<StatusEventArgs> StatusChanged
        {
            add => _socket.StatusChanged += value;
            remove => _socket.StatusChanged -= value;
        }
        public event EventHandler<CarConnectionEventArgs> CarConnectionChanged
        {
            add => _socket.CarConnectionChanged += value;
            remove => _socket.CarConnectionChanged -= value;
        }
        public event EventHandler<OperatingStateEventArgs> ChargingStateChanged
        {
            add => _socket.ChargingStateChanged += value;
            remove => _socket.ChargingStateChanged -= value;
        }
        public event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged
        {
            add => _socket.InterruptionStateChanged += value;
            remove => _socket.InterruptionStateChanged -= value;
        }
        public event EventHandler<CurrentEventArgs> ChargingCurrentSetpointChanged
        {
            add => _socket.ChargingCurrentSetpointChanged += value;
            remove => _socket.ChargingCurrentSetpointChanged -= value;
        }
        public event EventHandler<CurrentEventArgs> ChargingCurrentSumChanged
        {
            add => _socket.ChargingCurrentSumChanged += value;
            remove => _socket.ChargingCurrentSumChanged -= value;
        }
        public event EventHandler<CurrentEventArgs> ChargingCurrentHighestPhaseValueChanged
        {
            add => _socket.ChargingCurrentHighestPhaseValueChanged += value;
            remove => _socket.ChargingCurrentHighestPhaseValueChanged -= value;
        }
        public event EventHandler<CurrentEventArgs> ChargingCurrentL1Changed
        {
            add => _socket.ChargingCurrentL1Changed += value;
            remove => _socket.ChargingCurrentL1Changed -= value;
        }
        public event EventHandler<CurrentEventArgs> ChargingCurrentL2Changed
        {
            add => _socket.ChargingCurrentL2Changed += value;
            remove => _socket.ChargingCurrentL2Changed -= value;
        }
        public event EventHandler<CurrentEventArgs> ChargingCurrentL3Changed
        {
            add => _socket.ChargingCurrentL3Changed += value;
            remove => _socket.ChargingCurrentL3Changed -= value;
        }
        public event EventHandler<PowerEventArgs> ChargingPowerSumChanged
        {
            add => _socket.ChargingPowerSumChanged += value;
            remove => _socket.ChargingPowerSumChanged -= value;
        }
        public event EventHandler<PowerEventArgs> ChargingPowerL1Changed
        {
            add => _socket.ChargingPowerL1Changed += value;
            remove => _socket.ChargingPowerL1Changed -= value;
        }
        public event EventHandler<PowerEventArgs> ChargingPowerL2Changed
        {
            add => _socket.ChargingPowerL2Changed += value;
            remove => _socket.ChargingPowerL2Changed -= value;
        }
        public event EventHandler<PowerEventArgs> ChargingPowerL3Changed
        {
            add => _socket.ChargingPowerL3Changed += value;
            remove => _socket.ChargingPowerL3Changed -= value;
        }
        public event EventHandler<EnergyEventArgs> EnergyConsumptionTotalChanged
        {
            add => _socket.EnergyConsumptionTotalChanged += value;
            remove => _socket.EnergyConsumptionTotalChanged -= value;
        }
        public event EventHandler<TimeSpanEventArgs> TimeStampStartChargingChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }
        public event EventHandler<TimeSpanEventArgs> TimeStampEndChargingChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }
        public event EventHandler<TimeSpanEventArgs> LastChargingDurationChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }
        public event EventHandler<CarIDEventArgs> CarIDChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }
        /// <summary>
        /// Identity and temperature events come from the general component rather than the socket.
        /// </summary>
        public event EventHandler<SerialNumberEventArgs> SerialNumberChanged
        {
            add => _general.SerialNumberChanged += value;
            remove => _general.SerialNumberChanged -= value;
        }
        public event EventHandler<FirmwareVersionEventArgs> FirmwareVersionChanged
        {
            add => _general.FirmwareVersionChanged += value;
            remove => _general.FirmwareVersionChanged -= value;
        }
        public event EventHandler<TemperatureEventArgs> InternalTemperatureChanged
        {
            add => _general.InternalTemperatureChanged += value;
            remove => _general.InternalTemperatureChanged -= value;
        }

        /// <summary>
        /// Turns raw temperature readings into warnings with a hysteresis band. Example with Max 70
        /// °C and Min 60 °C: 72 raises On, 65 raises nothing, 55 raises Off. No previous state is
        /// kept, so every reading at or above Max raises On again, and every reading below Min
        /// raises Off again.
        /// </summary>
        private void GeneralHasNewInternalTemperature(object caller, TemperatureEventArgs e)
        {
            var temperature = e.Value;
            // Drops NaN readings before any comparison, so an unreadable value can neither switch
            // the warning on nor off.
            if (double.IsNaN(temperature.AsDegCelsius)) return;

            if (temperature >= _temperatureLimits?.Max)
            {
                TemperatureWarningEvent?.Invoke(
                    this,
                    new TemperatureWarningEventArgs(TemperatureWarning.On));
                // Returning here keeps a single reading from producing both On and Off, even if
                // the limits overlap.
                return;
            }

            if (temperature < _temperatureLimits?.Min)
                TemperatureWarningEvent?.Invoke(
                    this,
                    new TemperatureWarningEventArgs(TemperatureWarning.Off));
        }

        /// <summary>
        /// Private backing event; its null check tells the public accessors whether anyone is
        /// listening.
        /// </summary>
        private event EventHandler<TemperatureWarningEventArgs> TemperatureWarningEvent;

        public event EventHandler<TemperatureWarningEventArgs> TemperatureWarningChanged
        {
            add
            {
                // Only the first subscriber hooks the temperature handler, so the general
                // component sees one subscription from this adapter however many listeners exist.
                // The check runs before adding, so it sees the state from before this subscriber.
                // The General implementation schedules temperature polling only when its event
                // already has handlers, so this subscription must exist before that scheduling
                // step.
                if (TemperatureWarningEvent == null)
                    _general.InternalTemperatureChanged += GeneralHasNewInternalTemperature;
                TemperatureWarningEvent += value;
            }
            remove
            {
                // Removes first, then unhooks when the last listener is gone, so an empty warning
                // list leaves no handler on the general component.
                TemperatureWarningEvent -= value;
                if (TemperatureWarningEvent == null)
                    _general.InternalTemperatureChanged -= GeneralHasNewInternalTemperature;
            }
        }
        public event EventHandler<RFIDEventArgs> RFIDTagChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }
        /// <summary>
        /// Connection events come from the Modbus connector and are not specific to this socket's
        /// data.
        /// </summary>
        public event EventHandler<ConnectedEventArgs> ConnectedChanged
        {
            add => _modbusConnector.ConnectedChanged += value;
            remove => _modbusConnector.ConnectedChanged -= value;
        }
        public event EventHandler<NumberOfSelectablePhasesEventArgs> NumberOfPhasesChanged
        {
            add => _socket.NumberOfPhasesChanged += value;
            remove => _socket.NumberOfPhasesChanged -= value;
        }
        public event EventHandler<ContactorEventArgs> SwitchContactorSignal
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }
        public event EventHandler<ElectricMeterErrorEventArgs> ElectricMeterErrorChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }
        public event EventHandler<ElectricMeterCommErrorEventArgs> CommErrorChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }
        public event EventHandler<ElectricMeterReachableErrorEventArgs> ReachableErrorChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }
    }
}

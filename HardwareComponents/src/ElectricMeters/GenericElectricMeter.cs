/*
 * Polls an electric meter over Modbus (TCP or RTU/ASCII) on a scheduler and turns its current,
 * power, energy and error registers into per-phase and total events. Constructors chain into one
 * private constructor; the public ones supply a new ModbusConnector, and the first one also
 * creates and owns a per-slot Scheduler. InitModbusConnection must run before any read: for
 * RTU/ASCII it obtains the Modbus master there, while for TCP the master is created in
 * ReInitIpConnections. StartConnecting only schedules tasks for events that already have
 * subscribers, so handlers must be attached first. Read failures go to a transport-specific
 * handler that either reports a lost connection to the connector or raises a per-register
 * communication error. When no energy register is configured, the energy total is derived from the
 * polled power sum through EnergyCounterPowerInput.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using HardwareComponents.Events.ElectricMeters;
using HardwareComponents.Exceptions;
using HardwareComponents.Interfaces.ElectricMeters;
using HardwareComponentsShared;
using HardwareComponentsShared.Events;
using HardwareComponentsShared.Exceptions;
using HardwareComponentsShared.Interfaces;
using HardwareComponentsShared.Interfaces.Decoders;
using ModbusCommunicationManager;
using ModbusCommunicationManager.Interfaces;
using Schedulers;
using UnitValues;
using log4net;

namespace HardwareComponents.ElectricMeters
{
    public class GenericElectricMeter : IElectricMeter, IDisposable, IModbusConnectorClient
    {
        /// <summary>
        /// Set by Dispose(bool); the public Dispose checks it so that disposal runs only once.
        /// </summary>
        private bool _disposed;
        private readonly ILog _logger;
        private readonly ModbusAccessProvider _modbusAccess;
        /// <summary>
        /// Assigned in InitModbusConnection and cleared on dispose; ReInitIpConnections passes it
        /// to GetModbusMaster.
        /// </summary>
        private IModbusCommunicationManager _commManager;
        private IModbusConnector _modbusConnector;
        /// <summary>
        /// Null until InitModbusConnection (RTU/ASCII) or ReInitIpConnections (TCP) has run;
        /// ReadRegisters uses it without a null check.
        /// </summary>
        private ISecureModbusMaster _modbusMaster;

        private readonly ModbusIndividualAddress _clientId;
        private readonly IScheduler _scheduler;
        /// <summary>
        /// True only when this instance created the scheduler itself; Dispose then disposes it,
        /// while a scheduler passed in by the caller is left to the caller.
        /// </summary>
        private readonly bool _schedulerOwner;
        private readonly RegistersConfiguration _registerConfig;
        /// <summary>
        /// Shared signature for both transport handlers and the probe lambda in doRead; the
        /// callback may swallow the exception or throw a new one.
        /// </summary>
        private delegate void OnReadException(ushort register, Exception ex);
        /// <summary>
        /// Chosen once in the constructor from IsModbusTcp and used by every polling read.
        /// </summary>
        private readonly OnReadException _handleReadException;
        /// <summary>
        /// Receives the power sum after each complete current/power poll. Its EnergyValueChanged
        /// event is only forwarded when no energy register is configured.
        /// </summary>
        private readonly EnergyCounterPowerInput _energyCounterPowerInput;

        /// <summary>
        /// Constructor for tests and manual configuration. Do not use for off-the-shelf devices.
        /// </summary>
        /// <param name="slot">Unique Id for multiple instances.</param>
        /// <param name="clientId">Modbus client Id.</param>
        /// <param name="registerConfig">Configuration on which modbus registers and how, to read the value.</param>
        /// <param name="modbusAccessProvider">Which way to access the modbus device, with parameters.
        /// Use <see cref="AccessUsingModbusRtuAscii"/> or <see cref="AccessUsingModbusTcp"/>.</param>
        /// <exception cref="RegistersConfigurationException">Wrong register configuration</exception>
        public GenericElectricMeter(uint slot,
            ModbusIndividualAddress clientId,
            RegistersConfiguration registerConfig, ModbusAccessProvider modbusAccessProvider)
            : this(slot, clientId, registerConfig, modbusAccessProvider, new ModbusConnector())
        {
        }

        /// <summary>
        /// Constructor for tests. Do not use for off-the-shelf devices.
        /// </summary>
        /// <param name="slot">Unique Id for multiple instances.</param>
        /// <param name="clientId">Modbus client Id.</param>
        /// <param name="registerConfig">Configuration on which modbus registers and how, to read the value.</param>
        /// <param name="modbusAccessProvider">Which way to access the modbus device, with parameters.
        /// Use <see cref="AccessUsingModbusRtuAscii"/> or <see cref="AccessUsingModbusTcp"/>.</param>
        /// <param name="scheduler">Scheduler to add tasks to, controlled by the parent component. In case of tests always check scheduled values after calling IHardwareCommunicator.UpdateHardware.</param>
        /// <param name="time">TimeStampSource for energy calculations [optional, only needed for simulations]</param>
        /// <exception cref="RegistersConfigurationException">Wrong register configuration</exception>
        public GenericElectricMeter(uint slot,
            ModbusIndividualAddress clientId,
            RegistersConfiguration registerConfig,
            ModbusAccessProvider modbusAccessProvider,
            IScheduler scheduler, ITimeStampSource? time = null)
            : this(slot, clientId, registerConfig, modbusAccessProvider, new ModbusConnector(), scheduler, time)
        {
        }

        /// <summary>
        /// Used by the manual-configuration constructor. The owner flag is set after the chained
        /// constructor returns, so that a scheduler created here is disposed along with this meter.
        /// </summary>
        private GenericElectricMeter(uint slot,
            ModbusIndividualAddress clientId,
            RegistersConfiguration registerConfig,
            ModbusAccessProvider modbusAccessProvider,
            ModbusConnector modbusConnector) : this(slot, clientId, registerConfig,
            modbusAccessProvider, modbusConnector, new Scheduler(slot), null)
        {
            _schedulerOwner = true;
        }

        /// <summary>
        /// All setup happens here. The connector gets the logger and this instance as its client
        /// before any connection attempt.
        /// </summary>
        private GenericElectricMeter(uint slot,
            ModbusIndividualAddress clientId,
            RegistersConfiguration registerConfig,
            ModbusAccessProvider modbusAccessProvider, 
            IModbusConnector modbusConnector,
            IScheduler scheduler, ITimeStampSource? time)
        {
            _clientId = clientId;

            // For example, slot 2 gives
            // "HardwareComponents.ElectricMeters.GenericElectricMeter[2]". Using GetType() gives a
            // derived class its own logger name.
            var componentId = GetType().FullName + "[" + slot + "]";
            _logger = LogManager.GetLogger(componentId + ": ");
            _modbusConnector = modbusConnector;
            _modbusConnector.SetLogger(_logger);
            _modbusConnector.SetClient(this);

            _modbusAccess = modbusAccessProvider;
            _energyCounterPowerInput = new EnergyCounterPowerInput(time);

            // TCP and RTU/ASCII differ in which exceptions count as a lost connection rather than
            // a bad register read.
            if (_modbusAccess.IsModbusTcp)
            {
                _handleReadException = HandleReadExceptionModbusTcp;
            }
            else
            {
                _handleReadException = HandleReadExceptionModbusRtuAscii;
            }
            _scheduler = scheduler;
            _registerConfig = registerConfig;

            _logger.Info($"Modbus client id: {_clientId}");
            _logger.Info($"Used register address(es): {_registerConfig}");

            // Without an energy register, ReadEnergy reports nothing, so energy totals come from
            // the counter, which is driven by power. Dispose removes this handler in every case;
            // removing a handler that was never added has no effect.
            if (_registerConfig.EnergyRegisterConfig == null)
            {
                _energyCounterPowerInput.EnergyValueChanged += OnEnergyConsumptionTotalChanged;
            }
        }

        /// <summary>
        /// The finalizer runs with disposing false, which only marks the instance as disposed and
        /// does not touch managed members.
        /// </summary>
        ~GenericElectricMeter()
        {
            Dispose(false);
        }

        [SuppressMessage("ReSharper", "ParameterOnlyUsedForPreconditionCheck.Global", Justification = "ModbusCommunicationManager null checking")]
        public void InitModbusConnection(IModbusCommunicationManager commManager)
        {
            // A null manager is rejected here, before any master can be requested from it.
            _commManager = commManager ?? throw new NullReferenceException("ModbusCommunicationManager instance is null");

            // TCP returns early without a master; ReInitIpConnections creates it and can rebuild
            // it later.
            if (_modbusAccess.IsModbusTcp)
            {
                return;
            }

            _modbusMaster = _modbusAccess.GetModbusMaster(_commManager);
            if (_modbusMaster == null)
            {
                throw new NullReferenceException("ModbusMaster instance is null");
            }
        }

        /// <summary>
        /// Start connecting to the external electric meter. Will retry every 30s until connection is established.
        /// </summary>
        /// <remarks>
        /// Can be unplugged and plugged back in without reloading the ChargePointModel.
        /// </remarks>
        public void StartConnecting()
        {
            _logger.Info("Configure polling of external electric meter ..");
            // Tasks are scheduled before the connection attempt, so polling is configured even if
            // the meter is offline. Only events that have subscribers at this point get tasks.
            SetupPolling();

            _logger.Info("Connecting to external electric meter ..");

            // When this returns false, the method only logs. The connection attempt itself is left
            // to the connector.
            if (_modbusConnector.StartConnecting())
            {
                _logger.Info("External electric meter connected.");
                return;
            }

            _logger.Error("Connection to external electric meter not possible. Try reconnection every 30s.");
        }

        public void StopConnecting()
        {
            _logger.Debug("Stop polling");
            // Only the scheduler is stopped; the connector and master stay as they are.
            _scheduler?.Stop();
        }

        public void SetEnergyConsumptionTotal(EnergyValue value)
        {
            // Only matters when energy is derived from power. With an energy register configured,
            // ReadEnergy reports register values and the counter's event is not forwarded.
            _energyCounterPowerInput.Value = value;
        }

        public event EventHandler<CurrentEventArgs>? ChargingCurrentSumChanged;
        public event EventHandler<CurrentEventArgs>? ChargingCurrentHighestPhaseValueChanged;
        public event EventHandler<CurrentEventArgs>? ChargingCurrentL1Changed;
        public event EventHandler<CurrentEventArgs>? ChargingCurrentL2Changed;
        public event EventHandler<CurrentEventArgs>? ChargingCurrentL3Changed;
        public event EventHandler<PowerEventArgs>? ChargingPowerSumChanged;
        public event EventHandler<PowerEventArgs>? ChargingPowerL1Changed;
        public event EventHandler<PowerEventArgs>? ChargingPowerL2Changed;
        public event EventHandler<PowerEventArgs>? ChargingPowerL3Changed;

        public event EventHandler<EnergyEventArgs>? EnergyConsumptionTotalChanged;

        public event EventHandler<ConnectedEventArgs>? ConnectedChanged;

        public event EventHandler<ElectricMeterErrorEventArgs>? ElectricMeterErrorChanged;

        public event EventHandler<ElectricMeterCommErrorEventArgs>? CommErrorChanged;

        public event EventHandler<ElectricMeterReachableErrorEventArgs>? ReachableErrorChanged;

        /// <summary>
        /// For RTU/ASCII this keeps the existing master and only probes the meter with one read.
        /// For TCP it discards the master and requests a new one. In both cases failure surfaces as
        /// an exception rather than an event.
        /// </summary>
        public void ReInitIpConnections()
        {
            if (!_modbusAccess.IsModbusTcp)
            {
                // The retry limit applies only inside this using block, so the probe fails after a
                // single attempt.
                using (_modbusMaster.WithRetries(1))
                {
                    // The L1 current register is probed if one is configured; the power register
                    // is tried only when there is no current configuration.
                    if (_registerConfig.CurrentRegisterConfig != null)
                    {
                        doRead(_registerConfig.CurrentRegisterConfig.Value);
                        return;
                    }

                    if (_registerConfig.PowerRegisterConfig != null)
                    {
                        doRead(_registerConfig.PowerRegisterConfig.Value);
                        return;
                    }

                    // Shouldn't happen because we throw that error at construction time, but better be safe than sorry
                    throw new WrongChargePointConfigException("Current or Power needed for external electric meters");
                }
            }

            // TCP path: the old master is disposed before a new one is requested, so the
            // connection it holds is released.
            if (_modbusMaster != null)
            {
                _modbusMaster.Dispose();
                _modbusMaster = null;
            }

            // Any failure to create the master, including a null result below, is reported as
            // ComponentNotReachableException.
            try
            {
                _modbusMaster = _modbusAccess.GetModbusMaster(_commManager);
            }
            catch (Exception e)
            {
                throw new ComponentNotReachableException(
                    "Connecting to external electric meter failed", e);
            }
            if (_modbusMaster == null)
            {
                throw new ComponentNotReachableException(
                    "ModbusMaster instance is null");
            }
        }

        public void CheckComponentAvailability()
        {
            // not needed
        }

        public void CallOnConnectedChanged(ConnectedEventArgs.ConnectedState connectionState)
        {
            // Raises ConnectedChanged with the state it is given; this method does not track the
            // state itself.
            ConnectedChanged?.Invoke(this, new ConnectedEventArgs(connectionState));
        }

        public void SetNotReachableError()
        {
          // Raised every time it is called, whether or not the error is already set.
          ReachableErrorChanged?.Invoke(this, new ElectricMeterReachableErrorEventArgs(true));
        }

        public void UnsetNotReachableError()
        {
            ReachableErrorChanged?.Invoke(this, new ElectricMeterReachableErrorEventArgs(false));
        }

        public void SetWrongComponentError()
        {
          // not checked
        }
        public void UnsetWrongComponentError()
        {
            // not checked
        }

        /// <summary>
        /// Only logs; ConnectedChanged is raised separately through CallOnConnectedChanged.
        /// </summary>
        public void SetConnected(bool isConnected)
        {
            _logger.Debug($"Connection state changed to '{isConnected}'");
        }
    
        public void Dispose()
        {
            // A second call returns here, so the connector is not disposed twice.
            if (_disposed)
            {
                return;
            }

            _logger.Debug("Called ElectricMeter Dispose.");

            Dispose(true);

            // Dispose(true) has already released everything, so the finalizer is no longer needed.
            GC.SuppressFinalize(this);
        }
        
        protected virtual void OnChargingCurrentSumChanged(CurrentEventArgs args)
        {
            ChargingCurrentSumChanged?.Invoke(this, args);
        }

        protected virtual void OnChargingCurrentHighestPhaseValueChanged(CurrentEventArgs args)
        {
            ChargingCurrentHighestPhaseValueChanged?.Invoke(this, args);
        }

        protected virtual void OnChargingCurrentL1Changed(CurrentEventArgs args)
        {
            ChargingCurrentL1Changed?.Invoke(this, args);
        }

        protected virtual void OnChargingCurrentL2Changed(CurrentEventArgs args)
        {
            ChargingCurrentL2Changed?.Invoke(this, args);
        }

        protected virtual void OnChargingCurrentL3Changed(CurrentEventArgs args)
        {
            ChargingCurrentL3Changed?.Invoke(this, args);
        }

        protected virtual void OnChargingPowerSumChanged(PowerEventArgs args)
        {
            ChargingPowerSumChanged?.Invoke(this, args);
        }

        protected virtual void OnChargingPowerL1Changed(PowerEventArgs args)
        {
            ChargingPowerL1Changed?.Invoke(this, args);
        }

        protected virtual void OnChargingPowerL2Changed(PowerEventArgs args)
        {
            ChargingPowerL2Changed?.Invoke(this, args);
        }

        protected virtual void OnChargingPowerL3Changed(PowerEventArgs args)
        {
            ChargingPowerL3Changed?.Invoke(this, args);
        }

        /// <summary>
        /// The sender argument is ignored; subscribers always receive this meter as the sender,
        /// both for register reads and for counter-driven updates.
        /// </summary>
        protected virtual void OnEnergyConsumptionTotalChanged(object? sender, EnergyEventArgs args)
        {
            EnergyConsumptionTotalChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Raised on every error poll, not only when the state flips.
        /// </summary>
        protected virtual void OnElectricMeterErrorChanged(bool isActive)
        {
            ElectricMeterErrorChanged?.Invoke(this, new ElectricMeterErrorEventArgs(isActive));
        }

        /// <summary>
        /// The identifier is the register address that was read. This gives one error state per
        /// register, set on failure and cleared on the next successful read.
        /// </summary>
        protected virtual void OnCommErrorChanged(bool isActive, ushort identifier)
        {
            CommErrorChanged?.Invoke(this, new ElectricMeterCommErrorEventArgs(isActive, identifier));
        }

        /// <summary>
        /// On a serial bus, only a timeout is treated as a lost connection. Any other exception
        /// marks just that register with a communication error.
        /// </summary>
        private void HandleReadExceptionModbusRtuAscii(ushort register, Exception ex)
        {
            switch (ex)
            {
                case TimeoutException:
                    _logger.Error($"Timeout reading register {register}");
                    ConnectionErrorOccurred();
                    break;
                default:
                    _logger.Error($"Can't read register {register}: {ex.Message}");
                    SetCommError(register);
                    break;
            }
        }

        /// <summary>
        /// TCP treats invalid operations, timeouts and most IOExceptions as connection loss. An
        /// IOException whose message contains "Unexpected byte count" is handled as a bad register
        /// reply instead, like the default case.
        /// </summary>
        private void HandleReadExceptionModbusTcp(ushort register, Exception ex)
        {
            switch (ex)
            {
                case InvalidOperationException:
                case TimeoutException:
                case System.IO.IOException when !ex.Message.Contains("Unexpected byte count"):
                    _logger.Error($"Connection problem during read register {register}: {ex.Message}");
                    ConnectionErrorOccurred();
                    break;
                default:
                    _logger.Error($"Can't read {register}: {ex.Message}");
                    SetCommError(register);
                    break;
            }
        }

        private void ConnectionErrorOccurred()
        {
            // Passes the loss on to the connector; this class keeps no connection state of its
            // own.
            _modbusConnector.ConnectionErrorOccurred();
        }
        
        /// <summary>
        /// Setup polling for current, power and energy at program start.
        /// <remarks>
        /// This method explicitly doesn't check if the app is already connected, because setup should be possible while the app is disconnected.
        /// </remarks>
        /// </summary>
        private void SetupPolling()
        {
            // CurrentEventHandler can be null if all polled event listeners are removed after setup.
            if (ChargingCurrentL1Changed != null || ChargingCurrentL2Changed != null || ChargingCurrentL3Changed != null
                || ChargingCurrentHighestPhaseValueChanged != null || ChargingCurrentSumChanged != null
                || ChargingPowerL1Changed != null || ChargingPowerL2Changed != null || ChargingPowerL3Changed != null
                || ChargingPowerSumChanged != null)
            {
                // A single task serves all nine current and power events. One subscriber to any of
                // them causes every configured current and power register to be read.
                _scheduler.Add(ReadCurrentAndPower, TimeSpan.FromSeconds(5));
            }

            if (EnergyConsumptionTotalChanged != null)
            {
                _scheduler.Add(ReadEnergy, TimeSpan.FromSeconds(5));
            }

            if (ElectricMeterErrorChanged != null)
            {
                if (_registerConfig.ErrorRegisterConfig != null)
                {
                    _scheduler.Add(ReadError, TimeSpan.FromSeconds(5));
                }
            }
        }

        public void StartPolling()
        {
            _logger.Debug("Start polling");
            // Tasks added by SetupPolling run only after Start.
            _scheduler.Start();
        }

        public void StopPolling()
        {
            _logger.Debug("Stop polling");
            _scheduler?.Stop();
        }

        /// <summary>
        /// The decoder reads decoder.RegisterSize words, and the parsed number is taken as
        /// milliamperes. Null means the read failed and the handler has already been called.
        /// </summary>
        private CurrentValue? ReadCurrentRegister(ushort addr, ModbusRegisterType registerType, IElectricMeterValueDecoder decoder)
        {
            var data = ReadRegisters(addr, registerType, decoder.RegisterSize, _handleReadException);

            return data == null ? null : new MilliAmpere(decoder.ParseValue(data));
        }

        /// <summary>
        /// Same as the current read, but the parsed number is taken as watts.
        /// </summary>
        private PowerValue? ReadPowerRegister(ushort addr, ModbusRegisterType registerType, IElectricMeterValueDecoder decoder)
        {
            var data = ReadRegisters(addr, registerType, decoder.RegisterSize, _handleReadException);

            return data == null ? null : new Watt(decoder.ParseValue(data));
        }

        /// <summary>
        /// Read current and power
        /// </summary>
        private void ReadCurrentAndPower()
        {
            // Phases with no configured register are never set on the aggregator, yet their events
            // are still raised below using whatever the aggregator holds.
            var calc = new CurrentPowerAggregatorThreePhases();

            if (_registerConfig.CurrentRegisterConfig != null)
            {
                var currentRegister = _registerConfig.CurrentRegisterConfig.Value;
                if (currentRegister.L1 != null)
                {
                    var val = ReadCurrentRegister(currentRegister.L1.Value, currentRegister.RegisterType, currentRegister.Decoder);
                    // Any failed read ends the whole cycle: no current or power event is raised
                    // and the counter gets no power sample, so a partial set of phase values is
                    // never published.
                    if (val == null) return;
                    calc.CurrentL1 = val;
                }

                if (currentRegister.L2 != null)
                {
                    var val = ReadCurrentRegister(currentRegister.L2.Value, currentRegister.RegisterType, currentRegister.Decoder);
                    if (val == null) return;
                    calc.CurrentL2 = val;
                }

                if (currentRegister.L3 != null)
                {
                    var val = ReadCurrentRegister(currentRegister.L3.Value, currentRegister.RegisterType, currentRegister.Decoder);
                    if (val == null) return;
                    calc.CurrentL3 = val;
                }
            }

            if (_registerConfig.PowerRegisterConfig != null)
            {
                var powerRegister = _registerConfig.PowerRegisterConfig.Value;

                if (powerRegister.L1 != null)
                {
                    var val = ReadPowerRegister(powerRegister.L1.Value, powerRegister.RegisterType, powerRegister.Decoder);
                    if (val == null) return;
                    calc.PowerL1 = val;
                }

                if (powerRegister.L2 != null)
                {
                    var val = ReadPowerRegister(powerRegister.L2.Value, powerRegister.RegisterType, powerRegister.Decoder);
                    if (val == null) return;
                    calc.PowerL2 = val;
                }

                if (powerRegister.L3 != null)
                {
                    var val = ReadPowerRegister(powerRegister.L3.Value, powerRegister.RegisterType, powerRegister.Decoder);
                    if (val == null) return;
                    calc.PowerL3 = val;
                }
            }

            // Highest phase and sums come from the aggregator, so they cover only the phases that
            // were set above.
            OnChargingCurrentHighestPhaseValueChanged(new CurrentEventArgs(calc.CurrentHighestPhase));
            OnChargingCurrentL1Changed(new CurrentEventArgs(calc.CurrentL1));
            OnChargingCurrentL2Changed(new CurrentEventArgs(calc.CurrentL2));
            OnChargingCurrentL3Changed(new CurrentEventArgs(calc.CurrentL3));
            OnChargingCurrentSumChanged(new CurrentEventArgs(calc.CurrentSum));

            OnChargingPowerL1Changed(new PowerEventArgs(calc.PowerL1));
            OnChargingPowerL2Changed(new PowerEventArgs(calc.PowerL2));
            OnChargingPowerL3Changed(new PowerEventArgs(calc.PowerL3));
            OnChargingPowerSumChanged(new PowerEventArgs(calc.PowerSum));

            // When no energy register is configured, this sample is what drives
            // EnergyConsumptionTotalChanged through the counter.
            _energyCounterPowerInput.SetPower(calc.PowerSum);
        }

        /// <summary>
        /// The parsed number is taken as watt-hours.
        /// </summary>
        private EnergyValue? ReadEnergyRegister(ushort addr, ModbusRegisterType registerType, IElectricMeterValueDecoder decoder)
        {
            var data = ReadRegisters(addr, registerType, decoder.RegisterSize, _handleReadException);

            return data == null ? null : new WattHour(decoder.ParseValue(data));
        }

        private void ReadEnergy()
        {
            // The calculator decides how EnergySum relates to the per-phase values and the Sum
            // register; this method only fills in whatever is configured.
            var calc = new EnergySumCalculator();

            // Without an energy configuration this task does nothing, and energy is reported by
            // the counter instead.
            if (_registerConfig.EnergyRegisterConfig != null)
            {
                var energyRegister = _registerConfig.EnergyRegisterConfig.Value;

                if (energyRegister.L1 != null)
                {
                    var val = ReadEnergyRegister(energyRegister.L1.Value, energyRegister.RegisterType, energyRegister.Decoder);
                    if (val == null) return;
                    calc.EnergyL1 = val;
                }

                if (energyRegister.L2 != null)
                {
                    var val = ReadEnergyRegister(energyRegister.L2.Value, energyRegister.RegisterType, energyRegister.Decoder);
                    if (val == null) return;
                    calc.EnergyL2 = val;
                }

                if (energyRegister.L3 != null)
                {
                    var val = ReadEnergyRegister(energyRegister.L3.Value, energyRegister.RegisterType, energyRegister.Decoder);
                    if (val == null) return;
                    calc.EnergyL3 = val;
                }

                if (energyRegister.Sum != null)
                {
                    var val = ReadEnergyRegister(energyRegister.Sum.Value, energyRegister.RegisterType, energyRegister.Decoder);
                    // As with current and power, one failed read skips the event for this cycle
                    // entirely.
                    if (val == null) return;
                    calc.EnergySum = val;
                }

                OnEnergyConsumptionTotalChanged(this, new EnergyEventArgs(calc.EnergySum));
            }
        }

        private double? ReadErrorRegister(ushort addr, ModbusRegisterType registerType, IElectricMeterValueDecoder decoder)
        {
            var data = ReadRegisters(addr, registerType, decoder.RegisterSize, _handleReadException);

            // The decoded value is returned as a plain number and compared against a threshold by
            // ReadError.
            return data == null ? null : decoder.ParseValue(data);
        }

        private void ReadError()
        {
            var config = _registerConfig.ErrorRegisterConfig!.Value;

            var value = ReadErrorRegister(config.ErrorRegister, config.RegisterType, config.Decoder);
            if (value == null) return;
            
            // For example, with ErrorActiveStartValue 1, a value of 0 reports inactive, and 1 or 3
            // report active.
            var isActive = value.Value >= config.ErrorActiveStartValue;
           
            OnElectricMeterErrorChanged(isActive);
        }

        /// <summary>
        /// Returns the raw words, or null after the callback has handled a failure. If the callback
        /// is null, the exception is swallowed and null is returned. Each success clears the
        /// communication error for this register, so UnsetCommError is raised on every good read.
        /// </summary>
        private ushort[]? ReadRegisters(ushort register, ModbusRegisterType regType, ushort len, OnReadException? onReadExceptionCallback)
        {
            try
            {
                ushort[]? response = null;
                switch (regType)
                {
                    case ModbusRegisterType.HoldingRegister:
                        // The client address is narrowed to a byte, which is used as the Modbus
                        // unit id.
                        response = _modbusMaster.ReadHoldingRegisters((byte)_clientId, register, len);
                        break;

                    case ModbusRegisterType.InputRegister:
                        response = _modbusMaster.ReadInputRegisters((byte)_clientId, register, len);
                        break;

                    default:
                        // Won't happen, because BuilderValidator is working, but let's be safe if someone creates their own RegisterConfiguration
                        throw new ArgumentOutOfRangeException(nameof(regType), regType, null);
                }

                // For example, a decoder with RegisterSize 2 that receives 1 word fails here. This
                // goes through the same callback as transport errors.
                if (response == null || response.Length != len)
                {
                    throw new InvalidResponseLengthException(len, (uint?)response?.Length);
                }

                UnsetCommError(register);
                return response;
            }
            catch (Exception ex)
            {
                // A callback that throws, as the probe in doRead does, lets that exception escape
                // to the caller instead of returning null.
                onReadExceptionCallback?.Invoke(register, ex);
            }

            return null;
        }

        private void SetCommError(ushort identifier)
        {
            OnCommErrorChanged(true, identifier);
        }

        private void UnsetCommError(ushort identifier)
        {
            OnCommErrorChanged(false, identifier);
        }

        /// <summary>
        /// With disposing false, managed members are left untouched and the method only sets the
        /// flag.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_schedulerOwner)
                {
                    _scheduler?.Dispose();
                }
                
                _energyCounterPowerInput.EnergyValueChanged -= OnEnergyConsumptionTotalChanged;

                // The master is disposed only for TCP; on RTU/ASCII the reference is only dropped.
                if (_modbusAccess.IsModbusTcp)
                {
                    _modbusMaster?.Dispose();
                }
                _modbusMaster = null;
                _commManager = null;
                // The connector is always disposed, including one passed in, and the field is then
                // nulled. Any use after this throws.
                _modbusConnector.Dispose();
                _modbusConnector = null;
            }

            _disposed = true;
        }

        [SuppressMessage("ReSharper", "AccessToModifiedClosure")]
        private void doRead<T>(RegistersConfiguration<T> config)
        {
            if (config.L1 == null)
            {
                throw new WrongChargePointConfigException("L1 is needed on Current or Power needed for external electric meters");
            }

            ReadRegisters(config.L1.Value, config.RegisterType, config.Decoder.RegisterSize,
                (_, ex) =>
                {
                    // Communication errors like timeout should be logged by the ModbusMaster, so no need to log here.
                    // We just need to also log what happened someplace
                    if (!(ex is TimeoutException))
                    {
                        _logger.Warn($"Could not connect to electric meter: {ex}");
                    }

                    // Every probe failure, timeout or not, becomes ComponentNotReachableException
                    // and leaves ReInitIpConnections through ReadRegisters.
                    throw new ComponentNotReachableException();
                });
        }
    }
}

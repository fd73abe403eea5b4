/*
 * Wires a KNX app to Modbus charge points, their error handlers, KNX value senders and an optional
 * load manager, then relays values both ways. Init runs in a fixed order: configuration, error
 * handlers, senders, charge points, load management, then per-slot wiring. Each later step reads
 * fields set by an earlier one. Outgoing values go from charge point, error handler or load
 * manager events through closures built by Setup into the CO-dependent sender. Incoming telegrams
 * are queued by OnValueReceived and dispatched by HandleRequest, either to the charge point owning
 * the CO or to the gateway and load manager. Values in a cyclic sending group are also resent
 * whenever that group's timer elapses.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using EChargeIIApp.Converters;
using EChargeIIApp.ETSConfiguration;
using EChargeIIApp.Exceptions;
using EChargeIIApp.Values;
using ErrorHandler;
using ErrorHandler.Errors;
using ErrorHandler.Interfaces;
using HardwareComponents;
using HardwareComponents.ChargePoints;
using HardwareComponents.Interfaces.ChargePoints;
using IIscAppLoaderInterfaces;
using LoadManagement;
using LoadManagement.Enums;
using LoadManagement.Exceptions;
using LoadManagement.Interfaces;
using log4net;
using ModbusCommunicationManager.IO.Adapter;
using UnitValues;
using KnxDayOfWeek = IIscAppLoaderInterfaces.DayOfWeek;

namespace EChargeIIApp
{
    /// <summary>
    /// The app's start class, created by the host. Init creates the parts and joins them as their
    /// signatures and events say, Run starts them, and received values run through the receiving
    /// queue to HandleRequest.
    /// </summary>
    public class IscApp : IIscAppV2, IReceivingQueueHandler
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(IscApp).FullName);
        private readonly EtsConfiguration _config = new EtsConfiguration();
        private readonly LedManager _ledManager = new LedManager();
        private readonly ChargePointValueProcessor _valueProcessor = new ChargePointValueProcessor();
        /// <summary>
        /// The factory ignores its argument and returns a new Timers.Timer each time the cyclic
        /// timers ask for one.
        /// </summary>
        private readonly KnxCyclicTimers _cyclicTimers = new KnxCyclicTimers(_ => new Timers.Timer());
        private readonly ReceivingQueue _queue = new ReceivingQueue("ReceivingQueue");
        /// <summary>
        /// Values registered by Setup under their sending group, whatever that group's sending type
        /// is; SetupCyclicResend resends a whole list when its timer elapses.
        /// </summary>
        private readonly Dictionary<SendingBehaviorType, List<Value>> _cyclicValues = new Dictionary<SendingBehaviorType, List<Value>>();
        /// <summary>
        /// Holds only the non-null entries of the charge point manager, so every slot here has a
        /// created charge point.
        /// </summary>
        private readonly List<ChargePointEntry> _entries = new List<ChargePointEntry>();
        private EChargeIIErrorHandlers _errorHandlers;
        private ChargePointManager _chargePointManager;
        private ILoadManager _loadManager;
        private KnxValueSender _knxSender;
        private KnxValueSenderCoDependent _sender;
        private ValueInitializationHandler _initialization;
        private KnxValueToCurrentValue _meterConverter;
        private CurrentValueToKnxValue _currentToKnx;
        private PowerValueToKnxValue _powerToKnx;
        private EnergyValueToKnxValue _energyToKnx;
        /// <summary>
        /// Feeds the single gateway status CO for the grid operator interruption; every charge
        /// point's GridInterruptionStateChanged writes to it, so the last event wins.
        /// </summary>
        private Action<object> _sendGridInterruption;

        public void Init(IIscAppConnector connector)
        {
            // Must come first, since every later step reads _config.
            _config.ReadConfig(connector.GetNumberParameter, connector.GetIpParameter);
            if (_config.EtsCommon.ActivateRtuTermination)
            {
                // A failed termination is only logged, and Init carries on without it.
                try
                {
                    connector.SetRS485Termination(true);
                }
                catch (Exception e)
                {
                    Logger.Warn($"RS485 termination not set: {e.Message}");
                }
            }

            // Error handlers must exist before SetupSending, which subscribes to the gateway
            // handler, and before charge point creation, whose error delegates index into
            // ChargePoints.
            SetupErrorHandling(connector);
            // Builds the senders and converters that every later Setup call relies on.
            SetupSending(connector);

            // The manager gets factories rather than open ports: a serial adapter on the
            // connector's port using the baud rate, parity, data bits and stop bits from the given
            // settings, and a TCP adapter for an address family with a timeout.
            var modbus = new ModbusCommunicationManager.ModbusCommunicationManager(
                settings => new SerialPortAdapter(new SerialPort(connector.SerialPortName, (int)settings.Baudrate, settings.Parity, settings.DataBits, settings.StopBits)),
                (family, timeout) => new TcpClientAdapter(new TcpClient(family), timeout));
            _chargePointManager = new ChargePointManager(connector.IsCoActive, modbus);
            var gateway = _errorHandlers.Gateway;
            // Stays empty unless creation throws, so the error-CO loop below then does nothing.
            ICollection<uint> slotsWithConfigError = new uint[0];
            try
            {
                // Slots are 1-based and handler indexes 0-based, so slot 3 is served by
                // ChargePoints[2].
                _chargePointManager.CreateChargePoints(_config,
                    slot => new ChargePointErrorDelegate(_errorHandlers.ChargePoints[slot - 1]),
                    slot => new ExternalElectricMeterErrorDelegate(_errorHandlers.ChargePoints[slot - 1]));
            }
            catch (ComponentConfigException e)
            {
                Logger.Error(e.Message);
                // The dictionary keys are the failing slot numbers, and each value names the
                // failing component.
                slotsWithConfigError = e.SlotsWithConfigError.Keys;
                foreach (var slotWithError in e.SlotsWithConfigError)
                {
                    var handler = _errorHandlers.ChargePoints[slotWithError.Key - 1];
                    // The slot handler marks which component failed, and the gateway also records
                    // the matching initialization error once per failing slot.
                    if (slotWithError.Value == ComponentConfigException.Component.ChargePoint)
                    {
                        handler.SetChargePointConfigurationError();
                        gateway.SetInitializationError(InitializationErrors.ChargerConfigInvalid);
                    }
                    else
                    {
                        handler.SetExternalElectricMeterConfigurationError();
                        gateway.SetInitializationError(InitializationErrors.ExternalElectricMeterConfigInvalid);
                    }
                }
            }

            // Charge points that were created survive a configuration exception in other slots, so
            // the app keeps running with the slots that work.
            _entries.AddRange(_chargePointManager.ChargePointEntryCollection.Values.Where(e => e != null).Select(e => e.Value));
            if (_entries.Count == 0)
            {
                // Init still completes, so error handlers, timers and the queue run even with no
                // charge point.
                gateway.SetInitializationError(InitializationErrors.NoChargerConfigured);
            }

            // Needs _entries for the per-slot current limits. It must also run before
            // SetupChargePoint, which wires charge points to the load manager only when one was
            // built.
            SetupLoadManagement(connector);
            _initialization = new ValueInitializationHandler(connector);
            // ExecuteInitialization in Run initializes this CO together with the charge point
            // control COs added during SetupChargePoint.
            _initialization.AddInitializeCo((uint)CoGateway.CoControlDistributionSystemOperatorInterruption);
            foreach (var entry in _entries)
            {
                SetupChargePoint(entry);
            }

            // Slots that have an entry already got their error COs in SetupChargePoint. Only
            // failed slots without one are set up here: an error in slot 2 with no entry of Index
            // 1 calls SetupErrorCos(1).
            foreach (var slot in slotsWithConfigError.Where(slot => _entries.All(entry => entry.Index + 1 != slot)))
            {
                SetupErrorCos(slot - 1);
            }

            // SetupCyclicResend returns early for a timer that stays null.
            _cyclicTimers.SetupCyclicTimers(_config.EtsCommon.SendingBehaviors);
            SetupCyclicResend(_cyclicTimers.CurrentPowerTimer, SendingBehaviorType.CurrentPowerEnergy);
            SetupCyclicResend(_cyclicTimers.TemperatureTimer, SendingBehaviorType.Temperature);
            SetupCyclicResend(_cyclicTimers.FaultTimer, SendingBehaviorType.Error);
            // Started last, after every field HandleRequest reads has been set.
            _queue.Start(this);
        }

        public void Run()
        {
            // Error handlers start eventing before charge points connect, and initialization runs
            // last, after the load manager and timers have started.
            _errorHandlers.Gateway.StartEventing();
            foreach (var handler in _errorHandlers.ChargePoints)
            {
                handler.StartEventing();
            }

            foreach (var entry in _entries)
            {
                entry.ChargePoint.StartConnecting();
            }

            _loadManager?.Start();
            _cyclicTimers.Start();
            _initialization.ExecuteInitialization();
        }

        public void Exit()
        {
            // The queue stops first, with a two-second timeout, so incoming values stop being
            // dispatched before charge points disconnect and managers are disposed. The ?. calls
            // cover a load manager that was never built and an Init that did not reach the charge
            // point manager.
            _queue.Stop(TimeSpan.FromSeconds(2));
            _cyclicTimers.ResetAllTimers();
            foreach (var entry in _entries)
            {
                entry.ChargePoint.StopConnecting();
            }

            _loadManager?.Dispose();
            _chargePointManager?.Dispose();
        }

        public object GetValue(uint coId, uint reqCounter)
        {
            // Returns null for every CO and request counter.
            return null;
        }

        public void OnValueReceived(uint coId, object value, uint reqCounter)
        {
            // Only queues the value with its request counter; the work happens later in
            // HandleRequest.
            _queue.Add(reqCounter, coId, value);
        }

        public void HandleRequest(ReqData reqData)
        {
            var co = reqData.CO;
            // CO numbers from the offset upward belong to charge point slots; lower numbers are
            // gateway and load management COs.
            if (co >= EtsConfiguration.ChargePointCommunicationObjectOffset)
            {
                // The tuple holds the charge point, its 0-based slot index and the CO's kind
                // within a slot. A null charge point means no slot owns the CO, and the value is
                // dropped.
                var chargePoint = _chargePointManager.GetChargePointForCo(co);
                if (chargePoint.Item1 == null)
                {
                    return;
                }

                // The processor returns an action for the CO kind, or null for a kind it does not
                // handle, which ?. then skips.
                _valueProcessor.ChargePointOperationAction(chargePoint.Item1, chargePoint.Item3)?.Invoke(reqData.Value);
                if (chargePoint.Item3 == CoChargePoint.CoControlChargingInterruption)
                {
                    // An interruption command also goes to the load manager under the 1-based slot
                    // number, so it can account for the interruption.
                    _loadManager?.InterruptionChanged(chargePoint.Item2 + 1, ToInterruptionState(reqData.Value));
                }
                return;
            }

            switch (co)
            {
                // Every charge point is switched in turn, each waited for before the next starts.
                // The load manager is told only after all of them have switched.
                case (uint)CoGateway.CoControlDistributionSystemOperatorInterruption:
                    var state = ToInterruptionState(reqData.Value);
                    foreach (var entry in _entries)
                    {
                        entry.ChargePoint.SwitchGridInterruptionState(state).Wait();
                    }
                    _loadManager?.GridInterruptionChanged(state);
                    break;
                case (uint)CoDynamicLoadManagement.CoControlCurrentPowerL1:
                    // Each phase CO carries only its own phase's current. When _loadManager is
                    // null, ?. also skips evaluating the argument, so the converter is not called.
                    _loadManager?.SmartMeterCurrentValueChanged(new SmartMeterReading { CurrentL1 = _meterConverter.FromKnxValue(reqData.Value) });
                    break;
                case (uint)CoDynamicLoadManagement.CoControlCurrentPowerL2:
                    _loadManager?.SmartMeterCurrentValueChanged(new SmartMeterReading { CurrentL2 = _meterConverter.FromKnxValue(reqData.Value) });
                    break;
                case (uint)CoDynamicLoadManagement.CoControlCurrentPowerL3:
                    _loadManager?.SmartMeterCurrentValueChanged(new SmartMeterReading { CurrentL3 = _meterConverter.FromKnxValue(reqData.Value) });
                    break;
                case (uint)CoDynamicLoadManagement.CoControlActivePeakConsumptionDevice:
                    _loadManager?.SignalPeakConsumerActivity();
                    break;
                case (uint)CoDynamicLoadManagement.CoControlSmartMeterMonitoring:
                    // A reading without a phase is the meter's heartbeat.
                    _loadManager?.SmartMeterCurrentValueChanged(new SmartMeterReading());
                    break;
                default:
                    Logger.Debug($"No action for CO {co}");
                    break;
            }
        }

        /// <summary>
        /// As for CO 55 (ChargePointValueProcessor): true continues, false interrupts.
        /// </summary>
        private static InterruptionState ToInterruptionState(object value)
        {
            // The value must be a boxed bool; any other type throws InvalidCastException on the
            // cast.
            return (bool)value ? InterruptionState.Continued : InterruptionState.Interrupted;
        }

        private void SetupErrorHandling(IIscAppConnector connector)
        {
            // One handler is created for every possible slot, not only configured ones, so any
            // slot number from 1 up to MAX_COUNT_CHARGEPOINT can be indexed.
            _errorHandlers = new EChargeIIErrorHandlers
            {
                Gateway = new ErrorHandlerGateway(),
                ChargePoints = new IErrorHandlerChargePoint[EtsConfiguration.MAX_COUNT_CHARGEPOINT]
            };
            // LED codes pass from the error handlers to the LED manager, and from the LED manager
            // to the connector's run LED.
            _ledManager.LedCodeChanged += (s, e) => connector.SetRunLedCode(e.Code);
            _errorHandlers.Gateway.LedCodeChanged += (s, e) => _ledManager.LedCodeChangedGateway(e.Code);
            for (var slot = 1u; slot <= EtsConfiguration.MAX_COUNT_CHARGEPOINT; slot++)
            {
                // The for variable is shared by all iterations, so without this copy every closure
                // would see the value after the loop, MAX_COUNT_CHARGEPOINT + 1.
                var ledSlot = slot;
                var handler = new ErrorHandlerChargePoint(slot);
                handler.LedCodeChanged += (s, e) => _ledManager.LedCodeChangedChargePoint(ledSlot, e.Code);
                _errorHandlers.ChargePoints[slot - 1] = handler;
            }

            // The gateway reports invalid load management current by 1-based slot, and the slot's
            // handler then sets or clears its own error.
            _errorHandlers.Gateway.LoadManagementInvalidCurrentChanged += (s, e) =>
            {
                var handler = _errorHandlers.ChargePoints[e.Slot - 1];
                if (e.IsInvalidCurrentErrorActive)
                {
                    handler.SetLoadManagementInvalidCurrentError();
                }
                else
                {
                    handler.UnsetLoadManagementInvalidCurrentError();
                }
            };
        }

        private void SetupSending(IIscAppConnector connector)
        {
            var common = _config.EtsCommon;
            // Each converter is chosen by the DPT code set in the ETS common parameters.
            _currentToKnx = CurrentToKnxConverterFactory.Build(common.CurrentDptCode);
            _powerToKnx = PowerToKnxConverterFactory.Build(common.PowerDptCode);
            _energyToKnx = EnergyToKnxConverterFactory.Build(common.EnergyDptCode);
            // The processor is told Ampere only for the 14.019 current converter; every other
            // current converter means MilliAmpere.
            _valueProcessor.ConfigureKnxCurrentUnit(_currentToKnx is CurrentValueToKnx14_019 ? CurrentUnit.Ampere : CurrentUnit.MilliAmpere);

            // KnxValueSender writes through the connector. KnxValueSenderCoDependent sits in front
            // of it and learns of every sent value through the event subscribed below.
            _knxSender = new KnxValueSender(connector.WriteValue);
            _sender = new KnxValueSenderCoDependent(_knxSender.SetValue);
            _knxSender.RaiseKnxValueSentEvent += (s, e) => _sender.OnRaiseKnxValueSentEvent(e);

            var gateway = _errorHandlers.Gateway;
            // Gateway error status values belong to the Error group, so they are resent by the
            // fault timer.
            var sendErrorActive = Setup((uint)CoGateway.CoStatusGatewayErrorActive, SendingBehaviorType.Error, send => new Value(send));
            gateway.ErrorCurrentlyActiveChanged += (s, e) => sendErrorActive(e.IsActive);
            var sendLastError = Setup((uint)CoGateway.CoStatusGatewayLastErrorMessage, SendingBehaviorType.Error, send => new Value(send));
            gateway.LastErrorChanged += (s, e) => sendLastError(e.Value);
            // A null group gives send-on-change with thresholds and no cyclic resend.
            _sendGridInterruption = Setup((uint)CoGateway.CoStatusDistributionSystemOperatorInterruption, null, send => new Value(send));
        }

        /// <summary>
        /// Sets up the IValue of a CO and returns what feeds it. A group that is sent cyclically
        /// only keeps its changes for the cyclic timer.
        /// </summary>
        private Action<object> Setup(uint co, SendingBehaviorType? group, Func<SendOnValueChanged, Thresholds, Value> create)
        {
            var send = SendOnValueChanged.Enabled;
            var thresholds = _config.EtsCommon.Thresholds;
            // The indexer throws KeyNotFoundException if the configuration has no entry for the
            // group. In a cyclic group, send-on-change is disabled and the thresholds are all
            // zero, so changes are only stored until the next timer tick.
            if (group.HasValue && _config.EtsCommon.SendingBehaviors.Type[group.Value].SendingType == EtsConfiguration.CoSendingType.Cyclic)
            {
                send = SendOnValueChanged.Disabled;
                thresholds = new Thresholds();
            }

            var value = create(send, thresholds);
            // Registers the value object for the CO with the low-level sender before any closure
            // can feed it.
            _knxSender.SetupValue(co, value);
            if (group.HasValue)
            {
                // Registration in the group list does not depend on the sending type. A non-cyclic
                // group's values are listed too, and are resent only if that group has a timer.
                if (!_cyclicValues.ContainsKey(group.Value))
                {
                    _cyclicValues[group.Value] = new List<Value>();
                }
                _cyclicValues[group.Value].Add(value);
            }

            // Every returned closure routes through the CO-dependent sender under the CO captured
            // here.
            return newValue => _sender.SetValue(co, newValue);
        }

        private Action<object> Setup(uint co, SendingBehaviorType? group, Func<SendOnValueChanged, Value> create)
        {
            // For values that take no thresholds; the thresholds Setup picked are discarded.
            return Setup(co, group, (send, thresholds) => create(send));
        }

        private void SetupCyclicResend(Timers.ITimer timer, SendingBehaviorType group)
        {
            if (timer == null)
            {
                return;
            }

            // Each elapse resends every value listed for the group, whether changed or not, and
            // then calls Start on the timer again.
            timer.Elapsed += (s, e) =>
            {
                if (_cyclicValues.TryGetValue(group, out var values))
                {
                    values.ForEach(value => value.Resend());
                }
                timer.Start();
            };
        }

        private void SetupChargePoint(ChargePointEntry entry)
        {
            var cp = entry.ChargePoint;
            // Each slot owns a block of 50 COs, so subtracting the slot's offset maps a CO back to
            // slot 1 numbering. With Index 2, the CO 100 above a kind's base maps back to that
            // kind.
            var offset = entry.Index * 50;
            var handler = _errorHandlers.ChargePoints[entry.Index];
            // Error COs are joined before the configured COs, as every slot has them.
            SetupErrorCos(entry.Index);
            foreach (var co in entry.ActiveCommunicationObjectList)
            {
                try
                {
                    Action<object> send;
                    // Only the COs active for the entry are visited. A CO whose kind has no case
                    // here is neither sent nor initialized.
                    switch ((CoChargePoint)(co - offset))
                    {
                        case CoChargePoint.CoStatusChargePointState:
                            send = Setup(co, null, s => new Value(s));
                            cp.StatusChanged += (s, e) => send((byte)e.Value);
                            break;
                        case CoChargePoint.CoStatusElectricVehicleConnected:
                            send = Setup(co, null, s => new Value(s));
                            cp.CarConnectionChanged += (s, e) => send(e.IsConnected);
                            break;
                        case CoChargePoint.CoStatusElectricVehicleCharging:
                            send = Setup(co, null, s => new Value(s));
                            // Sends true only while charging is Started; every other operating
                            // state sends false.
                            cp.ChargingStateChanged += (s, e) => send(e.Value == OperatingState.Started);
                            break;
                        case CoChargePoint.CoStatusChargingCompleted:
                            send = Setup(co, null, s => new Value(s));
                            cp.ChargingCompletedStateChanged += (s, e) => send(e.Value == ChargingCompletedState.ChargingCompleted);
                            break;
                        case CoChargePoint.CoStatusChargingInterruption:
                            send = Setup(co, null, s => new Value(s));
                            cp.InterruptionStateChanged += (s, e) => send(e.Value == InterruptionState.Continued);
                            break;
                        case CoChargePoint.CoStatusChargeCurrentSetpoint:
                            send = SetupCurrent(co);
                            cp.ChargingCurrentSetpointChanged += (s, e) => send(e.Value);
                            break;
                        case CoChargePoint.CoStatusChargeCurrentSum:
                            send = SetupCurrent(co);
                            cp.ChargingCurrentSumChanged += (s, e) => send(e.Value);
                            break;
                        case CoChargePoint.CoStatusChargeCurrentL1:
                            send = SetupCurrent(co);
                            cp.ChargingCurrentL1Changed += (s, e) => send(e.Value);
                            break;
                        case CoChargePoint.CoStatusChargeCurrentL2:
                            send = SetupCurrent(co);
                            cp.ChargingCurrentL2Changed += (s, e) => send(e.Value);
                            break;
                        case CoChargePoint.CoStatusChargeCurrentL3:
                            send = SetupCurrent(co);
                            cp.ChargingCurrentL3Changed += (s, e) => send(e.Value);
                            break;
                        case CoChargePoint.CoStatusChargePowerSum:
                            send = SetupPower(co);
                            cp.ChargingPowerSumChanged += (s, e) => send(e.Value);
                            break;
                        case CoChargePoint.CoStatusChargePowerL1:
                            send = SetupPower(co);
                            cp.ChargingPowerL1Changed += (s, e) => send(e.Value);
                            break;
                        case CoChargePoint.CoStatusChargePowerL2:
                            send = SetupPower(co);
                            cp.ChargingPowerL2Changed += (s, e) => send(e.Value);
                            break;
                        case CoChargePoint.CoStatusChargePowerL3:
                            send = SetupPower(co);
                            cp.ChargingPowerL3Changed += (s, e) => send(e.Value);
                            break;
                        case CoChargePoint.CoStatusChargeEnergyLastCharge:
                            send = SetupEnergy(co);
                            cp.EnergyConsumptionLastChargeChanged += (s, e) => send(e.Value);
                            break;
                        case CoChargePoint.CoStatusChargeEnergyTotal:
                            send = SetupEnergy(co);
                            cp.EnergyConsumptionTotalChanged += (s, e) => send(e.Value);
                            break;
                        case CoChargePoint.CoStatusChargeStartTime:
                            send = Setup(co, null, s => new Value(s));
                            cp.TimeStampStartChargingChanged += (s, e) => send(ToTimeOfDay(e.Value));
                            break;
                        case CoChargePoint.CoStatusChargeEndTime:
                            send = Setup(co, null, s => new Value(s));
                            cp.TimeStampEndChargingChanged += (s, e) => send(ToTimeOfDay(e.Value));
                            break;
                        case CoChargePoint.CoStatusChargeDuration:
                            send = Setup(co, null, s => new Value(s));
                            // Whole seconds, truncated: 90.9 seconds is sent as 90.
                            cp.LastChargingDurationChanged += (s, e) => send((int)e.Value.TotalSeconds);
                            break;
                        case CoChargePoint.CoStatusElectricVehicleId:
                            send = Setup(co, null, s => new Value(s));
                            cp.CarIDChanged += (s, e) => send(e.Value);
                            break;
                        case CoChargePoint.CoStatusChargePointSerialNumber:
                            send = Setup(co, null, s => new Value(s));
                            cp.SerialNumberChanged += (s, e) => send(e.Value);
                            break;
                        case CoChargePoint.CoStatusChargePointFirmwareVersion:
                            send = Setup(co, null, s => new Value(s));
                            cp.FirmwareVersionChanged += (s, e) => send(e.Value.Value);
                            break;
                        case CoChargePoint.CoStatusInternalTemperature:
                            // Internal temperature is sent in the Temperature group and uses the
                            // threshold values that Setup picked.
                            send = Setup(co, SendingBehaviorType.Temperature, (s, t) => new TemperatureKnxValue(t, s));
                            cp.InternalTemperatureChanged += (s, e) => send(e.Value);
                            break;
                        case CoChargePoint.CoStatusTemperatureAlert:
                            // The alert shares the Temperature group's timer but ignores
                            // thresholds.
                            send = Setup(co, SendingBehaviorType.Temperature, s => new Value(s));
                            cp.TemperatureWarningChanged += (s, e) => send(e.Value == TemperatureWarning.On);
                            break;
                        case CoChargePoint.CoStatusRFIDTag:
                            send = Setup(co, null, s => new Value(s));
                            cp.RFIDTagChanged += (s, e) => send(e.Value);
                            break;
                        case CoChargePoint.CoControlStartStopLoading:
                        case CoChargePoint.CoControlChargingInterruption:
                        case CoChargePoint.CoControlChargeCurrentSetpoint:
                            // Control COs send nothing here; they are only added to the
                            // initialization that Run executes.
                            _initialization.AddInitializeCo(co);
                            break;
                    }
                }
                catch (NotSupportedException)
                {
                    // Some makes refuse a subscription to an event they don't have.
                    Logger.Info($"CO {co}: not supported by the charge point in slot {entry.Index + 1}");
                }
            }

            // Subscribed for every entry, whichever COs are active, since the gateway CO is
            // shared.
            cp.GridInterruptionStateChanged += (s, e) => _sendGridInterruption(e.Value == InterruptionState.Continued);

            // Without a load manager, the charge point only feeds KNX.
            if (_loadManager == null)
            {
                return;
            }

            // The load manager addresses charge points by 1-based slot number.
            var slot = entry.Index + 1;
            cp.ChargingCurrentSetpointChanged += (s, e) => _loadManager.ChargingCurrentSetpointReadingChanged(slot, e.Value);
            cp.ChargingCurrentHighestPhaseValueChanged += (s, e) => _loadManager.ChargingCurrentReadingChanged(slot, e.Value);
            cp.InterruptionStateChanged += (s, e) => _loadManager.InterruptionReadingChanged(slot, e.Value);
            cp.StatusChanged += (s, e) => _loadManager.ChargePointStateReadingChanged(slot, e.Value);
            cp.ChargingCompletedStateChanged += (s, e) => _loadManager.ChargingCompletedStateChanged(slot, e.Value);
            // Errors are reported through the slot's error handler, not the charge point, so
            // configuration and load management errors reach the load manager too.
            handler.ErrorCurrentlyActiveChanged += (s, e) => _loadManager.ErrorStateChanged(slot, e.IsActive ? ComponentSpecificErrorState.Active : ComponentSpecificErrorState.Inactive);
        }

        /// <summary>
        /// Joins a slot's error COs (active for every slot, see ChargePointManager.WebPageCOs) to its
        /// error handler: for each entry, and for a slot whose configuration error left it without one.
        /// </summary>
        private void SetupErrorCos(uint index)
        {
            // The index is 0-based, so each CO is the base CO plus 50 per slot: index 1 gives base
            // + 50.
            var handler = _errorHandlers.ChargePoints[index];
            var sendErrorActive = Setup((uint)CoChargePoint.CoStatusErrorActive + index * 50, SendingBehaviorType.Error, s => new Value(s));
            handler.ErrorCurrentlyActiveChanged += (s, e) => sendErrorActive(e.IsActive);
            var sendLastError = Setup((uint)CoChargePoint.CoStatusLastErrorMessage + index * 50, SendingBehaviorType.Error, s => new Value(s));
            handler.LastErrorChanged += (s, e) => sendLastError(e.Value);
        }

        private Action<object> SetupCurrent(uint co)
        {
            // Current, power and energy values share the CurrentPowerEnergy group and its timer,
            // each using the converter chosen in SetupSending.
            return Setup(co, SendingBehaviorType.CurrentPowerEnergy, (s, t) => new CurrentKnxValue(t, _currentToKnx, s));
        }

        private Action<object> SetupPower(uint co)
        {
            return Setup(co, SendingBehaviorType.CurrentPowerEnergy, (s, t) => new PowerKnxValue(t, _powerToKnx, s));
        }

        private Action<object> SetupEnergy(uint co)
        {
            return Setup(co, SendingBehaviorType.CurrentPowerEnergy, (s, t) => new EnergyKnxValue(t, _energyToKnx, s));
        }

        private static DptTimeOfDay ToTimeOfDay(TimeSpan time)
        {
            // Only the TimeSpan's hour, minute and second parts are kept, so 1 day 2:30:00 is sent
            // as 02:30:00, with no day of week.
            return new DptTimeOfDay((byte)time.Hours, (byte)time.Minutes, (byte)time.Seconds, KnxDayOfWeek.NoDay);
        }

        private void SetupLoadManagement(IIscAppConnector connector)
        {
            var lm = _config.EtsLoadManagement;
            // _loadManager then stays null, and every ?. use of it does nothing.
            if (!lm.IsEnabled)
            {
                return;
            }

            var gateway = _errorHandlers.Gateway;
            try
            {
                var mode = lm.LoadManagementMode == EtsConfiguration.LoadManagementType.Dynamic ? LoadManagementMode.Dynamic : LoadManagementMode.Static;
                var threePhases = lm.ConnectionPhase == EtsConfiguration.DlmConnectionPhase.Dlm3Phase;
                // Dynamic mode needs the smart meter COs to be linked: L1 always, L2 and L3 for a
                // three-phase connection, and the monitoring CO when it is enabled. For three
                // phases with L3 not active, the exception lists just L3's CO number.
                if (mode == LoadManagementMode.Dynamic)
                {
                    var meterCos = new List<uint> { (uint)CoDynamicLoadManagement.CoControlCurrentPowerL1 };
                    if (threePhases)
                    {
                        meterCos.Add((uint)CoDynamicLoadManagement.CoControlCurrentPowerL2);
                        meterCos.Add((uint)CoDynamicLoadManagement.CoControlCurrentPowerL3);
                    }
                    if (lm.MeterMonitorObject)
                    {
                        meterCos.Add((uint)CoDynamicLoadManagement.CoControlSmartMeterMonitoring);
                    }
                    var missing = meterCos.Where(co => !connector.IsCoActive(co)).ToList();
                    if (missing.Count > 0)
                    {
                        throw new DynamicLoadManagementMissingCOsException($"Missing COs: {string.Join(", ", missing)}");
                    }
                    // Built only in dynamic mode, so _meterConverter stays null in static mode.
                    _meterConverter = CurrentPowerConverterFactory.Build(lm.MeterType, lm.MeterTypeDptCode);
                }

                var factory = new LoadManagerFactory<SmartMeterManager, CurrentSumCalculator, OvercurrentProtectionManager, PeakConsumptionManager,
                        ChargingCurrentDistributor, ChargePointControlLoop, ChargePointAllowedDeterminator, ChargePointErrorDelayor>()
                    .WithMode(mode)
                    .WithNumPhases(threePhases ? SmartMeterPhases.Three : SmartMeterPhases.One)
                    .WithFuse(new Ampere(lm.Nh1Fuse))
                    .WithLoadReserve(new Ampere(lm.LoadReserve))
                    .WithMonitoringTimeout(TimeSpan.FromSeconds(lm.MeterHeartbeatInterval));
                foreach (var entry in _entries)
                {
                    var limits = entry.ChargePoint.EtsLoadCurrentLimits;
                    // Each configured charge point gets its ETS minimum and maximum current under
                    // its 1-based slot.
                    factory.WithChargingCurrentLimits(entry.Index + 1, new CurrentLimits(limits.Min, limits.Max));
                }
                // A value of 0 means no charge point is prioritized.
                if (lm.PrioritizedChargePoint != 0)
                {
                    factory.WithPrioritizedChargePoint(lm.PrioritizedChargePoint);
                }
                _loadManager = factory.Build();
            }
            catch (DynamicLoadManagementMissingCOsException e)
            {
                Logger.Error(e.Message);
                gateway.SetInitializationError(InitializationErrors.DynamicLoadManagementMissingAssociation);
                return;
            }
            catch (MaxCurrentTooLowException e)
            {
                Logger.Error(e.Message);
                gateway.SetInitializationError(InitializationErrors.DynamicLoadManagementMaxCurrentTooLow);
                return;
            }

            // The sender object is the 1-based slot number. A slot without an entry yields a null
            // charge point, and ?. skips the call.
            _loadManager.ChargingCurrentSetpointChanged += (s, e) => ChargePointOfSlot((uint)s)?.SetChargingCurrentSetpoint(e.Value);
            _loadManager.ChargingInterruptionStateChanged += (s, e) => ChargePointOfSlot((uint)s)?.SwitchLoadManagementInterruptionState(e.Value);
            _loadManager.InvalidCurrentChanged += (s, e) =>
            {
                if (e.IsInvalid())
                {
                    gateway.SetLoadManagementInvalidCurrent((uint)s);
                }
                else
                {
                    gateway.UnsetLoadManagementInvalidCurrent((uint)s);
                }
            };
            // A dead smart meter sets the gateway's meter timeout error; a live one clears it.
            _loadManager.SmartMeterLifeStateChanged += (s, e) =>
            {
                if (e.IsDead())
                {
                    gateway.SetDlmSmartMeterTimeout();
                }
                else
                {
                    gateway.UnsetDlmSmartMeterTimeout();
                }
            };
            _loadManager.OvercurrentStateChanged += (s, e) =>
            {
                if (e.Value == OvercurrentState.Active)
                {
                    gateway.SetOvercurrent();
                }
                else
                {
                    gateway.UnsetOvercurrent();
                }
            };
        }

        private IGridInterruptableChargePoint ChargePointOfSlot(uint slot)
        {
            // Finds the entry whose 0-based Index is one below the 1-based slot.
            return _entries.FirstOrDefault(e => e.Index + 1 == slot).ChargePoint;
        }
    }
}

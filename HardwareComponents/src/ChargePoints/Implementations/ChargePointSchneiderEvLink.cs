/*
 * Drives a charge point over Modbus IP and also serves as its electric meter, polling holding
 * registers on a scheduler and turning the raw words into status, car connection, charging state,
 * current, power, energy, fault, serial number, firmware and session duration events. SetupPolling
 * adds the life bit and setpoint polls unconditionally and every other reader only when its event
 * already has a subscriber. Every register read goes through ReadRegisters and every write through
 * WriteMultipleRegisters, which send a failure either to the base connection error handling or to
 * a per-register error flag. Setpoint changes, phase switching and interruption pass through the
 * zero current manager and the phase switcher, which get InitializeChargingCurrentSetpoint and
 * WriteChargingCurrentSetpoint as callbacks. The scheduler is shared with the phase switcher, and
 * Dispose disposes it only when the constructor created it.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using ErrorHandler;
using ErrorHandler.Errors.ChargePointCore;
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Events.ElectricMeters;
using HardwareComponents.Exceptions;
using HardwareComponents.Extensions;
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponents.Interfaces.ElectricMeters;
using HardwareComponentsShared;
using HardwareComponentsShared.DataTypes;
using HardwareComponentsShared.Events;
using HardwareComponentsShared.Exceptions;
using ModbusCommunicationManager.Settings;
using NModbus;
using Schedulers;
using Timers;
using UnitValues;
using Errors = ErrorHandler.Errors;

namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// SE Modbus implementation for charge point Modbus registers.
    /// </summary>
    public class ChargePointSchneiderEvLink : ChargePointCore, IElectricMeter
    {
        /// <summary>
        /// Read and written with the RemoteControllerLifeBitAction values; the polls keep writing
        /// Activate unless the device holds Stop.
        /// </summary>
        private const ushort HOLDING_REGISTER_REMOTECONTROLLERLIFEBIT = 932;
        /// <summary>
        /// Charging current setpoint in whole amperes; both readers below turn a raw 65535 into
        /// NaN.
        /// </summary>
        private const ushort HOLDING_REGISTER_CURRENTMAX = 67;

        /// <summary>
        /// 1 is the value written to keep remote control active; a read value of 2 suppresses that
        /// write.
        /// </summary>
        private enum RemoteControllerLifeBitAction
        {
            Activate = 1,
            Stop = 2
        }

        /// <summary>
        /// Turns absolute energy readings into EnergyValueChanged, which the constructor forwards
        /// as EnergyConsumptionTotalChanged.
        /// </summary>
        private readonly EnergyCounterEnergyInput _energyCounter = new EnergyCounterEnergyInput();
        private readonly IPEndPoint _ipEndPoint;
        private readonly IScheduler _scheduler;
        /// <summary>
        /// True only when the constructor created the scheduler; Dispose then disposes it, while an
        /// injected scheduler is left to the caller.
        /// </summary>
        private readonly bool _schedulerOwner;
        /// <summary>
        /// True only while CheckComponentAvailability runs, so WriteMultipleRegisters still writes
        /// while Connected is false.
        /// </summary>
        private bool _runAvailabilityCheck;
        private readonly IChargingCurrentSetpointZeroCurrentManager _setpointZeroCurrentManager;
        /// <summary>
        /// Backs the phase switching events below and uses the same scheduler as this class.
        /// </summary>
        private readonly IExternalPhaseSwitcher _switcher;

        #region Charge point events

        /// <inheritdoc />
        public override event EventHandler<FaultStateEventArgs> FaultStateChanged;
        /// <inheritdoc />
        public override event EventHandler<StatusEventArgs> StatusChanged;
        /// <inheritdoc />
        public override event EventHandler<CarConnectionEventArgs> CarConnectionChanged;
        /// <inheritdoc />
        public override event EventHandler<OperatingStateEventArgs> ChargingStateChanged;
        /// <inheritdoc />
        public override event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged;
        /// <inheritdoc />
        public override event EventHandler<CurrentEventArgs> ChargingCurrentSetpointChanged;
        /// <inheritdoc />
        public override event EventHandler<TimeSpanEventArgs> LastChargingDurationChanged;

        /// <inheritdoc />
        public override event EventHandler<SerialNumberEventArgs> SerialNumberChanged;

        /// <inheritdoc />
        public override event EventHandler<FirmwareVersionEventArgs> FirmwareVersionChanged;
        #endregion

        #region Phase switching events

        /// <inheritdoc />
        public override event EventHandler<NumberOfSelectablePhasesEventArgs> NumberOfPhasesChanged
        {
            // Handlers attach straight to the switcher's event, so this class never raises it
            // itself.
            add => _switcher.NumberOfPhasesChanged += value;
            remove => _switcher.NumberOfPhasesChanged -= value;
        }

        /// <inheritdoc />
        public override event EventHandler<ContactorEventArgs> SwitchContactorSignal
        {
            add => _switcher.SwitchContactorSignal += value;
            remove => _switcher.SwitchContactorSignal -= value;
        }
        #endregion

        /// <summary>
        /// Creates a new instance of <see cref="ChargePointSchneiderEvLink"/>.
        /// </summary>
        /// <param name="p">ChargePoint parameters.</param>
        /// <param name="scheduler">Scheduler. If null, creates a new one on Constructor and disposes it on Dispose.</param>
        /// <param name="connectingTimer">Optional Timer to override RetryIntervalConnecting.</param>
        /// <param name="setpointZeroCurrentManager">Inject an instance mock for unit tests.</param>
        public ChargePointSchneiderEvLink(ChargePointParameters p, IScheduler scheduler = null,
            ITimer connectingTimer = null,
            IChargingCurrentSetpointZeroCurrentManager setpointZeroCurrentManager = null,
            IExternalPhaseSwitcher phaseSwitcher = null) : base(p, connectingTimer)
        {
            // Only the address and port are used later; ReInitIpConnections builds a new endpoint
            // from them on each call.
            _ipEndPoint = p.EndPoint;
            _scheduler = scheduler ?? new Scheduler(p.Slot.Slot);
            // Computed from the original argument, so a scheduler created on the line above counts
            // as owned.
            _schedulerOwner = scheduler == null;
            _setpointZeroCurrentManager = setpointZeroCurrentManager ??
                                          new ChargingCurrentSetpointZeroCurrentManager(p.Slot, p.CurrentLimits, true);

            // Re-raised by OnChargingCurrentSetpointChanged with this instance as sender.
            _setpointZeroCurrentManager.ChargingCurrentSetpointChanged += OnChargingCurrentSetpointChanged;
            _energyCounter.EnergyValueChanged += OnEnergyConsumptionTotalChanged;

            // Created after the scheduler is resolved, so the switcher gets the same instance,
            // including one created here.
            _switcher = phaseSwitcher ?? ExternalPhaseSwitcherCreator.Create(p, _scheduler);
        }


        #region IComponent implementation

        /// <inheritdoc />
        protected override void CheckModbusConnection()
        {
            // stub, we don't rely on an explicit connection check here, but on the availability check per polling cycle.
        }

        /// <inheritdoc />
        public override void ReInitIpConnections()
        {
            // Dispose previous instance, if any
            if (modbusMaster != null)
            {
                // Disposing and nulling first means a failed creation below leaves modbusMaster
                // null, not pointing at the disposed master.
                modbusMaster.Dispose();
                modbusMaster = null;
            }

            try
            {
                // Set new values to member variables.
                modbusMaster = modbusCommManager.CreateModbusIP(
                    new ModbusIpSettings(new IPEndPoint(_ipEndPoint.Address, _ipEndPoint.Port)));
            }
            catch (Exception e)
            {
                // A creation failure of any type becomes a not-reachable error, with the original
                // exception kept as inner exception.
                throw new ComponentNotReachableException("Connecting to charge point failed", e);
            }

            if (modbusMaster == null)
            {
                throw new ComponentNotReachableException("ModbusMaster instance is null");
            }
        }

        /// <inheritdoc />
        public override void CheckComponentAvailability()
        {
            try
            {
                // Must be set before the write below, because WriteMultipleRegisters refuses
                // writes while not connected; the finally block resets it even when identification
                // throws.
                _runAvailabilityCheck = true;

                // Uses DebugLogReadException instead of HandleReadException, so a failed probe
                // raises no connection error and sets no register error flag.
                var result = ReadRegisters(HOLDING_REGISTER_REMOTECONTROLLERLIFEBIT, 1, DebugLogReadException);
                if (result == null)
                {
                    // A failed read means the device cannot be identified; the flag is still reset
                    // by the finally block.
                    throw new ComponentNotIdentifiableException("Charge point not identifiable");
                }
                else
                {
                    // Example: a read of 0 or 1 writes 1, a read of 2 writes nothing. Passing
                    // false means the write neither reports errors nor clears earlier error flags.
                    if (result[0] != (int)RemoteControllerLifeBitAction.Stop)
                    {
                        WriteRemoteControllerLifeBit(RemoteControllerLifeBitAction.Activate, false);
                    }
                }
            }
            finally
            {
                _runAvailabilityCheck = false;
            }
        }

        /// <summary>
        /// General error handling and logging for modbus read exceptions.
        /// </summary>
        /// <param name="register">Register that could not be read.</param>
        /// <param name="ex">System exception of read attempt.</param>
        protected void HandleReadException(ushort register, Exception ex)
        {
            // Invalid operation, timeout and most I/O exceptions count as a lost connection. An
            // I/O exception whose message contains "Unexpected byte count", and every other
            // exception type, only flag a read communication error on the register and leave the
            // connection alone.
            if (ex is InvalidOperationException || ex is TimeoutException || (ex is System.IO.IOException && !ex.Message.Contains("Unexpected byte count")))
            {
                Logger.Error($"Connection problem during read register {register}: {ex.Message}");
                ConnectionErrorOccurred();
            }
            else
            {
                Logger.Error($"Can't read {register}: {ex.Message}");
                // The flag stays set until ReadRegisters clears it on the next successful read of
                // the same register.
                ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Read,
                    Errors.FunctionSpecificErrors.Communication, register);
            }
        }

        /// <summary>
        /// Polled with priority every 4 seconds; same read-then-write rule as the availability
        /// check, but read failures go through HandleReadException and the write reports errors.
        /// </summary>
        private void ReadWriteRemoteControllerLifeBit()
        {
            var result = ReadRegisters(HOLDING_REGISTER_REMOTECONTROLLERLIFEBIT, 1, HandleReadException);
            if (result == null)
            {
                Logger.Error("Can't read charging current valid time");
            }
            else
            {
                if (result[0] != (int)RemoteControllerLifeBitAction.Stop)
                {
                    WriteRemoteControllerLifeBit(RemoteControllerLifeBitAction.Activate);
                }
            }
        }

        private void WriteRemoteControllerLifeBit(RemoteControllerLifeBitAction value, bool withErrorReport = true)
        {
            // A single-element array is sent with the write-multiple-registers function.
            var remoteControllerLifeBitBytes = new[] { (ushort)value };
            if (!WriteMultipleRegisters(HOLDING_REGISTER_REMOTECONTROLLERLIFEBIT, remoteControllerLifeBitBytes,
                withErrorReport))
            {
                Logger.Error("Can't set remote controller life bit");
            }
        }

        /// <summary>
        /// Read multiple registers from IModbusMaster.
        /// </summary>
        /// <param name="register">Register to read.</param>
        /// <param name="len">Number of Bytes to read.</param>
        /// <param name="onReadExceptionCallback">Callback for handling read exceptions.</param>
        /// <returns>Read register or null if could not read.</returns>
        protected ushort[] ReadRegisters(ushort register, ushort len, OnReadException onReadExceptionCallback)
        {
            try
            {
                // The client id is cast to a byte for the slave address. If modbusMaster is null,
                // the resulting NullReferenceException reaches the callback like any other
                // failure.
                var registers = modbusMaster.ReadHoldingRegisters((byte)ClientId, register, len);
                // A missing or short response is turned into an exception so it takes the same
                // callback path; asking for 6 registers and getting 4 reports expected 6, got 4.
                if (registers == null || registers.Length != len)
                {
                    throw new InvalidResponseLengthException((uint?)len, (uint?)registers?.Length);
                }

                // A successful read clears the read error on this register, undoing a flag set
                // earlier by HandleReadException.
                ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Read,
                    Errors.FunctionSpecificErrors.NoError, register);
                return registers;
            }
            catch (Exception e)
            {
                // The callback decides on logging and error state; the method then returns null,
                // and every caller treats null as skipping the rest of its work for this cycle.
                onReadExceptionCallback(register, e);
            }

            return null;
        }

        private bool WriteMultipleRegisters(ushort register, ushort[] value, bool withErrorReport = true)
        {
            // While disconnected, writes go through only during the availability check; a refused
            // write logs, reports nothing and returns false.
            if (!Connected && !_runAvailabilityCheck)
            {
                Logger.Error($"Ignoring write to register {register}, because we are not connected.");
                return false;
            }

            try
            {
                modbusMaster.WriteMultipleRegisters((byte)ClientId, register, value);
            }
            catch (Exception ex)
            {
                // Unlike reads, every IOException counts as a connection problem here, byte count
                // mismatches included.
                if (ex is InvalidOperationException || ex is TimeoutException || ex is System.IO.IOException)
                {
                    Logger.Error($"Connection problem during write register {register}: {ex.Message}");
                    // With withErrorReport false a failure is only logged; neither a connection
                    // error nor a register error is raised.
                    if (withErrorReport)
                    {
                        ConnectionErrorOccurred();
                    }
                }
                else
                {
                    Logger.Error($"Can't write register {register}: {ex.Message}");
                    if (withErrorReport)
                    {
                        ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Write,
                        Errors.FunctionSpecificErrors.Communication,
                        register);
                    }
                }

                return false;
            }

            // The NoError clear is skipped too when withErrorReport is false, so a silent write
            // never resets an earlier write error on this register.
            if (withErrorReport)
            {
                ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Write,
                    Errors.FunctionSpecificErrors.NoError, register);
            }

            return true;
        }
        #endregion

        #region IScheduler implementation

        /// <inheritdoc />
        protected override void SetupPolling()
        {
            // These two polls are added unconditionally; the rest are added only when their event
            // has a subscriber at the time this runs, so a handler attached later gets no poll of
            // its own.
            _scheduler.AddPrio(ReadWriteRemoteControllerLifeBit, TimeSpan.FromSeconds(4));
            _scheduler.Add(ReadChargingCurrentSetpoint, TimeSpan.FromSeconds(5));
            if (FirmwareVersionChanged != null)
            {
                _scheduler.Add(ReadFirmwareVersion, TimeSpan.FromSeconds(20));
            }

            // One 1-second poll of ReadChargePointStatus serves all four events, since it raises
            // each of them from the same two registers.
            if (StatusChanged != null || CarConnectionChanged != null || ChargingStateChanged != null ||
                InterruptionStateChanged != null)
            {
                _scheduler.Add(ReadChargePointStatus, TimeSpan.FromSeconds(1));
            }

            // ReadCurrentRegisters raises all nine current and power events, so a subscriber on
            // any one of them enables the poll.
            if (ChargingCurrentSumChanged != null || ChargingCurrentL1Changed != null ||
                ChargingCurrentL2Changed != null ||
                ChargingCurrentL3Changed != null || ChargingCurrentHighestPhaseValueChanged != null ||
                ChargingPowerSumChanged != null || ChargingPowerL1Changed != null ||
                ChargingPowerL2Changed != null || ChargingPowerL3Changed != null)
            {
                _scheduler.Add(ReadCurrentRegisters, TimeSpan.FromSeconds(5));
            }

            // EnergyConsumptionTotalChanged is raised only through the energy counter, which this
            // poll feeds.
            if (EnergyConsumptionTotalChanged != null)
            {
                _scheduler.Add(ReadEnergyRegisters, TimeSpan.FromSeconds(5));
            }

            if (FaultStateChanged != null)
            {
                _scheduler.Add(ReadFaultRegisters, TimeSpan.FromSeconds(5));
            }

            if (SerialNumberChanged != null)
            {
                _scheduler.Add(ReadSerialNumber, TimeSpan.FromSeconds(20));
            }

            if (LastChargingDurationChanged != null)
            {
                _scheduler.Add(ReadSessionTimeRegisters, TimeSpan.FromSeconds(5));
            }
        }

        /// <inheritdoc />
        public override void StartPolling()
        {
            Logger.Debug("Start polling");
            _scheduler.Start();
            // Both switcher calls block until their task completes; GetAwaiter().GetResult()
            // rethrows a failure directly instead of wrapping it in an AggregateException.
            // Recovery runs before initialization, and each gets a callback that applies
            // interruption changes through the zero current manager.
            _switcher.RecoverPhaseSwitch(state =>
                _setpointZeroCurrentManager.SwitchInterruptionState(state, InitializeChargingCurrentSetpoint,
                    WriteChargingCurrentSetpoint)).GetAwaiter().GetResult();
            _switcher.InitializePhaseSwitching(state =>
                _setpointZeroCurrentManager.SwitchInterruptionState(state, InitializeChargingCurrentSetpoint,
                    WriteChargingCurrentSetpoint)).GetAwaiter().GetResult();
        }

        /// <inheritdoc />
        public override void StopPolling()
        {
            Logger.Debug("Stop polling");
            // Polling stops and any running phase switch is aborted; the Modbus master and
            // scheduler stay alive until Dispose.
            _scheduler?.Stop();
            _switcher.AbortPhaseSwitch();
        }

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // An injected scheduler is left undisposed.
                if (_schedulerOwner)
                {
                    _scheduler?.Dispose();
                }

                // Detaches the energy forwarding and releases the Modbus master before the base
                // class disposes its own resources.
                _energyCounter.EnergyValueChanged -= OnEnergyConsumptionTotalChanged;
                modbusMaster?.Dispose();
                modbusMaster = null;
            }

            base.Dispose(disposing);
        }
        #endregion

        /// <summary>
        /// Reads two single registers and joins them as "major-minor", so 3 and 12 give "3-12"; if
        /// either read fails, no event is raised.
        /// </summary>
        private void ReadFirmwareVersion()
        {
            // Major firmware version on register 4, Modbus address  3. Modbus function 3, on Modbus common page.
            var majorVersion = ReadRegisters(4, 1, HandleReadException);
            if (majorVersion == null)
            {
                Logger.Error("Can't read firmware major version");
                return;
            }

            // Minor firmware version on register 49, Modbus address 48. Modbus function 3, on Modbus common page.
            var minorVersion = ReadRegisters(49, 1, HandleReadException);
            if (minorVersion == null)
            {
                Logger.Error("Can't read firmware minor version");
                return;
            }

            string version = $"{majorVersion[0]}-{minorVersion[0]}";
            OnFirmwareVersionChanged(new FirmwareVersionEventArgs(new FirmwareVersion(version)));
        }

        /// <summary>
        /// Several raw codes share one status, so 0x08 and 0x09 both mean Charging; an unlisted
        /// code such as 0x10 is logged in hex and yields Illegal.
        /// </summary>
        private ChargePointStatus ParseChargePointStatus(ushort registerValue)
        {
            switch (registerValue)
            {
                case 0x0D:
                case 0x0E:
                    return ChargePointStatus.Error;
                case 0x00:
                    return ChargePointStatus.NotAvailable;
                case 0x01:
                case 0x02:
                case 0x0F:
                    return ChargePointStatus.Available;
                case 0x04:
                case 0x07:
                    return ChargePointStatus.PluggedIn;
                case 0x08:
                case 0x09:
                    return ChargePointStatus.Charging;
                case 0x0a:
                case 0x0b:
                    return ChargePointStatus.ChargingAndVentilation;
                case 0x05:
                case 0x06:
                case 0x0c:
                    return ChargePointStatus.Interrupted;
                default:
                    Logger.Error("Invalid state: " + registerValue.ToHexString());
                    return ChargePointStatus.Illegal;
            }
        }

        private void ReadChargePointStatus()
        {
            // Charge point status from CP_Ctrl_Status and OutputInterruption. SE Modbus names: HMIStatus, Status_Out.
            var statusRegistry = ReadRegisters(6, 1, HandleReadException);
            // Both registers must be read before anything is raised; if either read fails, no
            // event fires this cycle.
            if (statusRegistry == null) return;
            var outputInterruptionRegistry = ReadRegisters(7, 1, HandleReadException);
            if (outputInterruptionRegistry == null) return;
            var status = ParseChargePointStatus(statusRegistry[0]);

            // Raised on every successful poll, not only when the status changes.
            OnStatusChanged(new StatusEventArgs(status));

            // Only output codes 0 to 4 can change the car connection; any other code, such as 5,
            // falls through without raising it.
            switch (outputInterruptionRegistry[0])
            {
                case 0: // CP_OUTPUT_ON
                    // Relies on the ChargePointStatus ordering: with the output on, a status from
                    // Available up to but excluding Charging raises Disconnected.
                    if (status >= ChargePointStatus.Available && status < ChargePointStatus.Charging)
                    {
                        /* single place where we should fire event that charing point is disconnected from the car:
                           When we enable the output again after it was interrupted. It is the only condition that
                           give us a clear information that we are in state where we can say that car is disconnected.*/
                        OnCarConnectionChanged(new CarConnectionEventArgs(CarConnection.Disconnected));
                    }

                    break;
                case 1: // CP_OUTPUT_OFF_CMD_FAULT
                case 2: // CP_OUTPUT_OFF_CMD_LOSS
                case 3: // CP_OUTPUT_OFF_FAULT
                case 4: // CP_OUTPUT_OFF_LOSS
                    // With the output off for codes 1 to 4, a status from Charging through
                    // Interrupted, both included, raises Connected; other statuses raise nothing.
                    if (status >= ChargePointStatus.Charging && status <= ChargePointStatus.Interrupted)
                    {
                        OnCarConnectionChanged(new CarConnectionEventArgs(CarConnection.Connected));
                    }

                    break;
            }

            // The interruption state comes from the phase switcher, not from the registers read
            // above.
            OnInterruptionStateChanged(new InterruptionStateEventArgs(_switcher.Interrupted
                ? InterruptionState.Interrupted
                : InterruptionState.Continued));

            // Checked again on every poll, so the component error clears as soon as a poll sees
            // neither an Error status nor output code 5.
            if (status == ChargePointStatus.Error || outputInterruptionRegistry[0] == 5)
            {
                ErrorHandlerDelegates.SetError(Errors.ChargePointCore.FunctionUnspecificErrors.ComponentSpecificError);
            }
            else
            {
                ErrorHandlerDelegates.UnsetError(Errors.ChargePointCore.FunctionUnspecificErrors.ComponentSpecificError);
            }

            // Started only for statuses from Charging up to but excluding ChargingAndVentilation
            // in the enum ordering; every other status reports Stopped.
            bool chargingState = status >= ChargePointStatus.Charging
                                 && status < ChargePointStatus.ChargingAndVentilation;
            OnChargingStateChanged(new OperatingStateEventArgs(chargingState ? OperatingState.Started : OperatingState.Stopped));
        }

        /// <summary>
        /// Hands the manager a reader and a writer; the reader yields null when the read fails and
        /// NaN when the register holds 65535, and the manager decides whether to write back.
        /// </summary>
        private void ReadChargingCurrentSetpoint() =>
            _setpointZeroCurrentManager.ReadChargingCurrentSetpoint(() =>
            {
                var result = ReadRegisters(HOLDING_REGISTER_CURRENTMAX, 1, HandleReadException);
                return result == null
                    ? null
                    : new Ampere(result[0] == ushort.MaxValue ? double.NaN : result[0]);
            }, WriteChargingCurrentSetpoint);

        private bool WriteChargingCurrentSetpoint(CurrentValue setpoint)
        {
            // Convert.ToUInt16 rounds to the nearest integer with halves going to even, so 16.5 A
            // becomes 16 and 17.5 A becomes 18, and it throws OverflowException for NaN or values
            // outside 0 to 65535.
            ushort registerValue = Convert.ToUInt16(setpoint.AsAmpere);
            // Errors are reported, so a successful write also clears the write error on the
            // setpoint register.
            if (!WriteMultipleRegisters(HOLDING_REGISTER_CURRENTMAX, new[] { registerValue }, true))
            {
                Logger.Error($"Can't set ChargingCurrent to {registerValue}A");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Manually set current energy consumption value.
        /// </summary>
        /// <param name="value">Value in kWh.</param>
        /// <remarks>Reserved for unit tests.</remarks>
        public void SetEnergyConsumptionTotal(EnergyValue value)
        {
            // Sets the counter's value directly instead of going through SetEnergy, which the
            // energy poll uses.
            _energyCounter.Value = value;
        }

        /// <inheritdoc />
        public event EventHandler<CurrentEventArgs> ChargingCurrentSumChanged;
        /// <inheritdoc />
        public event EventHandler<CurrentEventArgs> ChargingCurrentHighestPhaseValueChanged;
        /// <inheritdoc />
        public event EventHandler<CurrentEventArgs> ChargingCurrentL1Changed;
        /// <inheritdoc />
        public event EventHandler<CurrentEventArgs> ChargingCurrentL2Changed;
        /// <inheritdoc />
        public event EventHandler<CurrentEventArgs> ChargingCurrentL3Changed;
        /// <inheritdoc />
        public event EventHandler<PowerEventArgs> ChargingPowerSumChanged;
        /// <inheritdoc />
        public event EventHandler<PowerEventArgs> ChargingPowerL1Changed;
        /// <inheritdoc />
        public event EventHandler<PowerEventArgs> ChargingPowerL2Changed;
        /// <inheritdoc />
        public event EventHandler<PowerEventArgs> ChargingPowerL3Changed;
        /// <inheritdoc />
        public event EventHandler<EnergyEventArgs> EnergyConsumptionTotalChanged;

        /// <inheritdoc />
        public event EventHandler<ElectricMeterErrorEventArgs> ElectricMeterErrorChanged
        {
            // None of the three electric meter error events is supported: both subscribing and
            // unsubscribing throw NotSupportedException.
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        /// <inheritdoc />
        public event EventHandler<ElectricMeterCommErrorEventArgs> CommErrorChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        /// <inheritdoc />
        public event EventHandler<ElectricMeterReachableErrorEventArgs> ReachableErrorChanged
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        /// <summary>
        /// Phase currents are three 2-register floats in registers 350 to 355, and total active
        /// power is one 2-register float in 358 and 359, taken as kilowatts; if either read fails,
        /// nothing is raised.
        /// </summary>
        private void ReadCurrentRegisters()
        {
            // Read currents
            var registerCurrents = ReadRegisters(350, 6, HandleReadException);
            if (registerCurrents == null)
            {
                return;
            }
            // Read active power
            var registerActivePower = ReadRegisters(358, 2, HandleReadException);
            if (registerActivePower == null)
            {
                return;
            }

            // Each register pair goes to Helper.FromRegistryValueToFloat in the order it was read.
            CurrentValue currentL1 = new Ampere(Helper.FromRegistryValueToFloat(
                new[] { registerCurrents[0], registerCurrents[1] }));
            CurrentValue currentL2 = new Ampere(Helper.FromRegistryValueToFloat(
                new[] { registerCurrents[2], registerCurrents[3] }));
            CurrentValue currentL3 = new Ampere(Helper.FromRegistryValueToFloat(
                new[] { registerCurrents[4], registerCurrents[5] }));
            CurrentValue currentSum = currentL1;
            // NaN phases are left out of the sum: a NaN running sum is replaced by the next phase,
            // and a NaN phase is not added. So L1 NaN, L2 10 A and L3 6 A give 16 A.
            currentSum = currentSum.IsNaN ? currentL2 : (!currentL2.IsNaN ? currentSum + currentL2 : currentSum);
            currentSum = currentSum.IsNaN ? currentL3 : (!currentL3.IsNaN ? currentSum + currentL3 : currentSum);
            // The highest phase starts from L1 and is replaced by L2, then L3, whenever the
            // running value is less.
            CurrentValue highestPhaseCurrent = currentL1;
            highestPhaseCurrent = highestPhaseCurrent < currentL2 ? currentL2 : highestPhaseCurrent;
            highestPhaseCurrent = highestPhaseCurrent < currentL3 ? currentL3 : highestPhaseCurrent;
            PowerValue activePower = new KiloWatt(Helper.FromRegistryValueToFloat(registerActivePower));
            // Total power is split by each phase's share of the summed current. For example, 11 kW
            // with L1 16 A, L2 16 A and L3 0 A gives 5.5, 5.5 and 0 kW; a zero sum gives 0 kW for
            // every phase while the total still reports the measured power.
            double percent = currentSum.IsZero ? 0 : currentL1 / currentSum;
            PowerValue powerL1 = new KiloWatt(activePower.AsKiloWatt * percent);
            percent = currentSum.IsZero ? 0 : currentL2 / currentSum;
            PowerValue powerL2 = new KiloWatt(activePower.AsKiloWatt * percent);
            percent = currentSum.IsZero ? 0 : currentL3 / currentSum;
            PowerValue powerL3 = new KiloWatt(activePower.AsKiloWatt * percent);

            // Fire events
            OnChargingCurrentHighestPhaseValueChanged(new CurrentEventArgs(highestPhaseCurrent));
            // All nine events fire on every successful poll, whether or not their values changed.
            OnChargingCurrentSumChanged(new CurrentEventArgs(currentSum));
            OnChargingCurrentL1Changed(new CurrentEventArgs(currentL1));
            OnChargingCurrentL2Changed(new CurrentEventArgs(currentL2));
            OnChargingCurrentL3Changed(new CurrentEventArgs(currentL3));
            OnChargingPowerSumChanged(new PowerEventArgs(activePower));
            OnChargingPowerL1Changed(new PowerEventArgs(powerL1));
            OnChargingPowerL2Changed(new PowerEventArgs(powerL2));
            OnChargingPowerL3Changed(new PowerEventArgs(powerL3));
        }

        private void ReadEnergyRegisters()
        {
            var registerValue = ReadRegisters(356, 2, HandleReadException);
            if (registerValue == null)
            {
                return;
            }

            // Register 356 is the high word of a 32-bit watt-hour count, so [0x0001, 0x0002] gives
            // 65538 Wh.
            var energyValue = new WattHour((uint)(registerValue[0] << 16 | registerValue[1]));
            // The counter raises EnergyValueChanged, which reaches subscribers through
            // OnEnergyConsumptionTotalChanged.
            _energyCounter.SetEnergy(energyValue);
        }

        private void ReadFaultRegisters()
        {
            var registerValue = ReadRegisters(23, 2, HandleReadException);
            if (registerValue == null)
            {
                return;
            }

            // Here the second register, 24, is the high word, the reverse of the energy and
            // session time readings, so [0x0004, 0x0001] gives 0x00010004. The int shift turns
            // negative when the top bit is set, and the uint cast keeps the bit pattern.
            int faultWord = registerValue[1] << 16 | registerValue[0];
            OnFaultStateChanged(new FaultStateEventArgs(new FaultState((uint)faultWord)));
        }

        private void ReadSerialNumber()
        {
            // 26 registers give room for up to 52 characters.
            const ushort startRegister = 512, lengthRegister = 26;
            var registerValue = ReadRegisters(startRegister, lengthRegister, HandleReadException);
            if (registerValue == null)
            {
                return;
            }

            string rawSerial = "";
            foreach (var value in registerValue)
            {
                // Reading stops at the first register that is 0 or 65535; any registers after it
                // are ignored.
                if (value is 0 or > 65534)
                {
                    break;
                }

                // Each register yields two characters, high byte first, each byte becoming one
                // char code, so 0x4142 gives "AB".
                byte upper = (byte)(value >> 8);
                byte lower = (byte)(value & 0xff);
                rawSerial += ((char)upper).ToString();
                rawSerial += ((char)lower).ToString();
            }

            // A register with one zero byte, such as 0x4100, leaves a null character behind, which
            // is removed here.
            var serial = rawSerial
                .Replace("\0", ""); // remove any null characters that might have been left over from the charge point
            // An empty result is reported as "-", so subscribers still receive a non-empty serial.
            if (serial == "")
            {
                serial = "-";
            }

            OnSerialNumberChanged(new SerialNumberEventArgs(serial));
        }

        private void ReadSessionTimeRegisters()
        {
            var registerValue = ReadRegisters(30, 2, HandleReadException);
            if (registerValue == null)
            {
                return;
            }

            // Registers 30 and 31 form a 32-bit count of seconds with 30 as the high word, so [0,
            // 3600] gives one hour.
            var timeSpan = TimeSpan.FromSeconds((uint)(registerValue[0] << 16 | registerValue[1]));
            OnLastChargingDurationChanged(new TimeSpanEventArgs(timeSpan));
        }

        /// <inheritdoc />
        public override async Task SetChargingCurrentSetpoint(CurrentValue setpoint)
        {
            // Validation and the write run as a one-off scheduler job, which this method awaits;
            // if there is no job to await, it completes at once.
            await (_scheduler?.DoOnce(() =>
            {
                // NaN or a value below 0 (byte.MinValue) or above 65535 A sets a ValueOutOfRange
                // write error on the setpoint register, and nothing is written.
                if (setpoint.IsNaN || setpoint.AsAmpere is < byte.MinValue or > ushort.MaxValue)
                {
                    Logger.Error(
                        $"ChargingCurrent out of range (<{byte.MinValue} or >{ushort.MaxValue}): {setpoint.ToAmpereString()}");
                    ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Write,
                        Errors.FunctionSpecificErrors.ValueOutOfRange, HOLDING_REGISTER_CURRENTMAX);
                    return;
                }

                // The manager receives the rounded value, not the raw request, and writes it
                // through WriteChargingCurrentSetpoint.
                var setpointRounded = new Ampere(setpoint.AsRoundedAmpere);
                _setpointZeroCurrentManager.SetChargingCurrentSetpoint(setpointRounded, WriteChargingCurrentSetpoint);
            }) ?? Task.CompletedTask);
        }

        /// <inheritdoc />
        public override async Task SwitchNumberOfPhases(SelectablePhases phases)
        {
            // The switcher calls back with an interruption state, which the manager applies using
            // the same initialize and write callbacks as StartPolling.
            await _switcher.DoSwitch(phases, state => _setpointZeroCurrentManager.SwitchInterruptionState(
                state,
                InitializeChargingCurrentSetpoint,
                WriteChargingCurrentSetpoint));
        }

        private CurrentValue InitializeChargingCurrentSetpoint()
        {
            // Same read as the setpoint poll: null when the read fails, and a raw 65535 becomes
            // NaN below.
            var result = ReadRegisters(HOLDING_REGISTER_CURRENTMAX, 1, HandleReadException);
            if (result == null)
            {
                return null;
            }

            CurrentValue mcc = new Ampere(result[0] == ushort.MaxValue
                ? double.NaN
                : result[0]);
            // PushIntoLimits can change mcc in place; when it returns true, the resulting value is
            // logged.
            if (LoadCurrentLimits.PushIntoLimits(ref mcc))
            {
                Logger.Info(
                    $"Limiting CurrentSetpoint to ETS ChargeCurrent limit {mcc}.");
            }

            return mcc;
        }

        /// <inheritdoc />
        public override async Task SwitchInterruptionState(InterruptionState state)
        {
            // Uses the same callback as phase switching; the switcher decides when to invoke it.
            await _switcher.DoInterruption(state,
                a => _setpointZeroCurrentManager.SwitchInterruptionState(a, InitializeChargingCurrentSetpoint,
                    WriteChargingCurrentSetpoint)
            );
        }

        #region Event Triggers

        /// <summary>
        /// Fire event when current setpoint value changed
        /// </summary>
        /// <param name="sender">Object that the subscribers should subscribe to</param>
        /// <param name="args">Arguments being sent to subscribers</param>
        private void OnChargingCurrentSetpointChanged(object sender, CurrentEventArgs args)
        {
            // The manager's event is re-raised with this charge point as sender instead of the
            // manager.
            ChargingCurrentSetpointChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Fire event when Fault state changed
        /// </summary>
        /// <param name="e"><see cref="FaultState"/> being sent to subscribers</param>
        private void OnFaultStateChanged(FaultStateEventArgs e)
        {
            FaultStateChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Fire event when charge point state changed
        /// </summary>
        /// <param name="args"><see cref="ChargePointStatus"/> being sent to subscribers</param>
        private void OnStatusChanged(StatusEventArgs args)
        {
            StatusChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Fire event when connection state to car changed
        /// </summary>
        /// <param name="args"><see cref="CarConnectionEventArgs"/> being sent to subscribers</param>
        private void OnCarConnectionChanged(CarConnectionEventArgs args)
        {
            CarConnectionChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Fire event when charging state of attached charge cable changed
        /// </summary>
        /// <param name="args"><see cref="OperatingStateEventArgs"/> being sent to subscribers</param>
        private void OnChargingStateChanged(OperatingStateEventArgs args)
        {
            ChargingStateChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Fire event when interruption state changed
        /// </summary>
        /// <param name="args"><see cref="InterruptionState"/> being sent to subscribers</param>
        private void OnInterruptionStateChanged(InterruptionStateEventArgs args)
        {
            InterruptionStateChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Fire event when sum of charging current of attached charge cable changed
        /// </summary>
        /// <param name="args"><see cref="CurrentEventArgs"/> being sent to subscribers</param>
        private void OnChargingCurrentSumChanged(CurrentEventArgs args)
        {
            ChargingCurrentSumChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Fire event when highest current of attached charge cable changed
        /// </summary>
        /// <param name="args"><see cref="CurrentEventArgs"/> being sent to subscribers</param>
        private void OnChargingCurrentHighestPhaseValueChanged(CurrentEventArgs args)
        {
            ChargingCurrentHighestPhaseValueChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Fire event when current of first phase changed
        /// </summary>
        /// <param name="args"><see cref="CurrentEventArgs"/> being sent to subscribers</param>
        private void OnChargingCurrentL1Changed(CurrentEventArgs args)
        {
            ChargingCurrentL1Changed?.Invoke(this, args);
        }

        /// <summary>
        /// Fire event when current of second phase changed
        /// </summary>
        /// <param name="args"><see cref="CurrentEventArgs"/> being sent to subscribers</param>
        private void OnChargingCurrentL2Changed(CurrentEventArgs args)
        {
            ChargingCurrentL2Changed?.Invoke(this, args);
        }

        /// <summary>
        /// Fire event when current of third phase changed
        /// </summary>
        /// <param name="args"><see cref="CurrentEventArgs"/> being sent to subscribers</param>
        private void OnChargingCurrentL3Changed(CurrentEventArgs args)
        {
            ChargingCurrentL3Changed?.Invoke(this, args);
        }

        /// <summary>
        /// Fire event when sum of charging power of attached charge cable changed
        /// </summary>
        /// <param name="args"><see cref="PowerEventArgs"/> being sent to subscribers</param>
        private void OnChargingPowerSumChanged(PowerEventArgs args)
        {
            ChargingPowerSumChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Fire event when power of first phase changed
        /// </summary>
        /// <param name="args"><see cref="PowerEventArgs"/> being sent to subscribers</param>
        private void OnChargingPowerL1Changed(PowerEventArgs args)
        {
            ChargingPowerL1Changed?.Invoke(this, args);
        }

        /// <summary>
        /// Fire event when power of second phase changed
        /// </summary>
        /// <param name="args"><see cref="PowerEventArgs"/> being sent to subscribers</param>
        private void OnChargingPowerL2Changed(PowerEventArgs args)
        {
            ChargingPowerL2Changed?.Invoke(this, args);
        }

        /// <summary>
        /// Fire event when power of third phase changed
        /// </summary>
        /// <param name="args"><see cref="PowerEventArgs"/> being sent to subscribers</param>
        private void OnChargingPowerL3Changed(PowerEventArgs args)
        {
            ChargingPowerL3Changed?.Invoke(this, args);
        }

        /// <summary>
        /// Fire event when energy consumption changed
        /// </summary>
        /// <param name="sender">Object that the subscribers should subscribe to</param>
        /// <param name="e"><see cref="EnergyValue"/> being sent to subscribers</param>
        private void OnEnergyConsumptionTotalChanged(object sender, EnergyEventArgs e)
        {
            // The energy counter's event is re-raised with this charge point as sender instead of
            // the counter.
            EnergyConsumptionTotalChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Fire event when total charging <see cref="TimeSpan"/> of last charging process changed
        /// </summary>
        /// <param name="e">Current <see cref="TimeSpan"/></param>
        private void OnLastChargingDurationChanged(TimeSpanEventArgs e)
        {
            LastChargingDurationChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Fire event if serial number of the device has changed.
        /// </summary>
        /// <param name="args">Serial number of the device.</param>
        protected virtual void OnSerialNumberChanged(SerialNumberEventArgs args) => SerialNumberChanged?.Invoke(this, args);

        /// <summary>
        /// Fire event everytime the firmware version has changed
        /// </summary>
        /// <param name="e">Firmware version</param>
        private void OnFirmwareVersionChanged(FirmwareVersionEventArgs e)
        {
            FirmwareVersionChanged?.Invoke(this, e);
        }

        #endregion
    }
}

/*
 * Drives a charge point over Modbus RTU at 57600 baud with no parity, and turns register values
 * into the charge point events. SetupPolling registers periodic reads on the scheduler, and each
 * read raises events from what it decodes. Writes of the current setpoint and operating state are
 * queued through the scheduler's DoOnce. The current setpoint goes through the zero current
 * manager, and phase switching and interruption go through the external phase switcher. The
 * switcher calls back into the manager, which in turn reads and writes holding register 101
 * through this class. The read helpers return null on failure, and callers then skip raising their
 * events.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using ModbusCommunicationManager.Settings;
using NModbus;
using NModbus.Extensions;
using Schedulers;
using UnitValues;
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponentsShared;
using HardwareComponentsShared.DataTypes;
using HardwareComponentsShared.Events;
using HardwareComponentsShared.Exceptions;
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Exceptions;
using HardwareComponents.Extensions;
using Timers;
using Errors = ErrorHandler.Errors;
using ErrorToOperationRelationship = ErrorHandler.ErrorToOperationRelationship;

namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// Registers used: holding 100 (charging enable, 1 or 0) and holding 101 (current setpoint in
    /// whole amperes). Input registers used: 139 (status), 151–152 (session time), 832–847
    /// (firmware text), 129–138 (RFID text), 146–147 (car errors), 150 (reset) and 306
    /// (overtemperature).
    /// </summary>
    public class ChargePointSchrackIChargeCion : ChargePointCore
    {
        /// <summary>
        /// Holds whole amperes; a read value of 0xFFFF is reported as NaN by
        /// ReadChargingCurrentSetpoint.
        /// </summary>
        private static readonly ushort REGISTER_CHARGING_CURRENT = 101;

        /// <summary>
        /// Status reads pass through this before parsing; the watched value 85 equals 0x0055, which
        /// ParseChargePointStatus maps to Error.
        /// </summary>
        private readonly ChargePointRegisterDelay _statusUnknownDelay = new ChargePointRegisterDelay(new ushort[] { 85 }, 2);

        /// <summary>
        /// Wraps the two-register car error read in ReadFaultRegisters before the FaultState is
        /// built.
        /// </summary>
        private readonly ChargePointRegisterDelay _statusCarErrorDelay = new ChargePointRegisterDelay(new ushort[] { 1, 0 }, 1, new ushort[] { 1, 0 }, new ushort[] { 0, 0 });
        
        private readonly IScheduler _scheduler;

        /// <summary>
        /// True only when the constructor created the scheduler itself; Dispose then disposes it,
        /// and an injected scheduler is left to its owner.
        /// </summary>
        private readonly bool _schedulerOwner;

        private readonly IChargingCurrentSetpointZeroCurrentManager _setpointZeroCurrentManager;

        private readonly IExternalPhaseSwitcher _switcher;

        public ChargePointSchrackIChargeCion(ChargePointParameters p,
                                             IScheduler scheduler = null, ITimer connectingTimer = null,
                                             IChargingCurrentSetpointZeroCurrentManager setpointZeroCurrentManager = null, IExternalPhaseSwitcher phaseSwitcher = null) : base(p, connectingTimer)
        {
            _scheduler = scheduler ?? new Scheduler(p.Slot.Slot);
            _schedulerOwner = scheduler == null;

            _setpointZeroCurrentManager = setpointZeroCurrentManager ?? new ChargingCurrentSetpointZeroCurrentManager(p.Slot, p.CurrentLimits, true);
            // Re-raises the manager's setpoint changes as this charge point's
            // ChargingCurrentSetpointChanged, through OnChargingCurrentSetpointChanged.
            _setpointZeroCurrentManager.ChargingCurrentSetpointChanged += OnChargingCurrentSetpointChanged;

            // The created switcher is handed the same scheduler that runs the polls and the DoOnce
            // writes.
            _switcher = phaseSwitcher ?? ExternalPhaseSwitcherCreator.Create(p, _scheduler);
        }

        protected override void CheckModbusConnection()
        {
            // Throws NullReferenceException when the communication manager yields no RTU master,
            // so later reads never see a null master from here.
            modbusMaster = modbusCommManager.GetModbusRtu(new ModbusSerialSettings(true, SupportedBaudrates.Baud_57600, System.IO.Ports.Parity.None));

            if (modbusMaster == null)
            {
                throw new NullReferenceException("ModbusMaster instance is null");
            }
        }

        public override void ReInitIpConnections() { }

        /// <summary>
        /// Identifies the device by reading the firmware text block (16 input registers from 832)
        /// with one retry. A timeout becomes ComponentNotReachableException; it is thrown from
        /// inside the helper's catch block, so it propagates. Any other failure is logged, the
        /// helper returns null, and ComponentNotIdentifiableException follows.
        /// </summary>
        public override void CheckComponentAvailability()
        {
            using (modbusMaster.WithRetries(1))
            {
                if (ReadInputRegisters(832, 16, (register, ex) =>
                {
                    if (ex is TimeoutException)
                    {
                        throw new ComponentNotReachableException("Charge point not reachable (time-out)");
                    }
                    else
                    {
                        DebugLogReadException(register, ex);
                    }
                }) == null)
                {
                    throw new ComponentNotIdentifiableException("Charge point not identifiable");
                }
            }
        }
        /// <summary>
        /// Returns false without touching the bus when not connected. A timeout calls
        /// ConnectionErrorOccurred, while any other exception records a Communication error for the
        /// register. Success records NoError for that register, and the single value is sent with
        /// WriteMultipleRegisters.
        /// </summary>
        private bool WriteRegister(ushort register, ushort value)
        {
            if (!Connected)
            {
                Logger.Error($"Ignoring write to register {register}, because we are not connected.");
                return false;
            }

            try
            {
                modbusMaster.WriteMultipleRegisters((byte)ClientId, register, new[] { value });
            }
            catch (TimeoutException)
            {
                Logger.Error($"Timeout writing register {register}");
                ConnectionErrorOccurred();
                return false;
            }
            catch (Exception e)
            {
                Logger.Error($"Can't write register {register}: {e}");
                ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Write, Errors.FunctionSpecificErrors.Communication, register);
                return false;
            }

            ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Write, Errors.FunctionSpecificErrors.NoError, register);
            return true;
        }

        /// <summary>
        /// Returns exactly len registers or null. A null or short reply is turned into
        /// InvalidResponseLengthException so it reaches the callback like any bus error, and
        /// success records NoError for the start register. An exception thrown by the callback
        /// escapes to the caller.
        /// </summary>
        private ushort[] ReadInputRegisters(ushort register, ushort len, OnReadException onReadExceptionCallback)
        {
            try
            {
                ushort[] result = modbusMaster.ReadInputRegisters((byte)ClientId, register, len);
                if (result == null || result.Length != len)
                {
                    throw new InvalidResponseLengthException((uint)len, (uint?)result?.Length);
                }

                ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Read, Errors.FunctionSpecificErrors.NoError, register);
                return result;
            }
            catch (Exception e)
            {
                onReadExceptionCallback?.Invoke(register, e);
                return null;
            }
        }

        /// <summary>
        /// Same contract as ReadInputRegisters, but for holding registers.
        /// </summary>
        private ushort[] ReadHoldingRegisters(ushort register, ushort len, OnReadException onReadExceptionCallback)
        {
            try
            {
                ushort[] result = modbusMaster.ReadHoldingRegisters((byte)ClientId, register, len);
                if (result == null || result.Length != len)
                {
                    throw new InvalidResponseLengthException((uint)len, (uint?)result?.Length);
                }

                ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Read, Errors.FunctionSpecificErrors.NoError, register);
                return result;
            }
            catch (Exception e)
            {
                onReadExceptionCallback?.Invoke(register, e);
                return null;
            }
        }

        /// <summary>
        /// A poll is added only if its event has a subscriber when this runs. One status read every
        /// second serves four events; firmware is read every 20 s and the rest every 5 s.
        /// </summary>
        protected override void SetupPolling()
        {
            if (StatusChanged != null || CarConnectionChanged != null || ChargingStateChanged != null || InterruptionStateChanged != null)
            {
                _scheduler.Add(ReadChargePointStatus, TimeSpan.FromSeconds(1));
            }

            if (LastChargingDurationChanged != null)
            {
                _scheduler.Add(ReadSessionTimeRegisters, TimeSpan.FromSeconds(5));
            }

            if (FirmwareVersionChanged != null)
            {
                _scheduler.Add(ReadFirmwareVersion, TimeSpan.FromSeconds(20));
            }

            if (RFIDTagChanged != null)
            {
                _scheduler.Add(ReadRFIDRegisters, TimeSpan.FromSeconds(5));
            }

            if (ChargingCurrentSetpointChanged != null)
            {
                _scheduler.Add(ReadChargingCurrentSetpoint, TimeSpan.FromSeconds(5));
            }

            if (FaultStateChanged != null)
            {
                _scheduler.Add(ReadFaultRegisters, TimeSpan.FromSeconds(5));
            }
        }

        /// <summary>
        /// Blocks the caller until the switcher has first recovered and then initialized phase
        /// switching. Each step routes interruption changes into the manager, which reads the
        /// setpoint with InitializeChargingCurrentSetpoint and writes it with
        /// WriteChargingCurrentSetpointToRegister.
        /// </summary>
        public override void StartPolling()
        {
            Logger.Debug("Start polling");
            _scheduler.Start();

            _switcher.RecoverPhaseSwitch(state => _setpointZeroCurrentManager.SwitchInterruptionState(
                state, InitializeChargingCurrentSetpoint, WriteChargingCurrentSetpointToRegister)).GetAwaiter().GetResult();
            _switcher.InitializePhaseSwitching(state => _setpointZeroCurrentManager.SwitchInterruptionState(
                state, InitializeChargingCurrentSetpoint, WriteChargingCurrentSetpointToRegister)).GetAwaiter().GetResult();
        }

        public override void StopPolling()
        {
            Logger.Debug("Stop polling");
            _scheduler?.Stop();
            // Ends any phase switch in progress after polling stops.
            _switcher.AbortPhaseSwitch();
        }

        /// <summary>
        /// A timeout is treated as a lost connection; any other failure is recorded as a
        /// Communication error on the register.
        /// </summary>
        private void HandleReadException(ushort register, Exception ex)
        {
            switch (ex)
            {
                case TimeoutException _:
                    Logger.Error($"Timeout reading register {register}");
                    ConnectionErrorOccurred();
                    break;

                default:
                    Logger.Error($"Can't read register {register}: {ex.Message}");
                    ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Read, Errors.FunctionSpecificErrors.Communication, register);
                    break;
            }
        }

        private void EventChargingState(ChargePointStatus state)
        {
            // Relies on the enum order: every status from Charging up to but not including Interrupted
            // counts as Started.
            OperatingState chargingState = (state >= ChargePointStatus.Charging &&
                                            state < ChargePointStatus.Interrupted) ?
                    OperatingState.Started :
                    OperatingState.Stopped;

            OnChargingStateChanged(new OperatingStateEventArgs(chargingState));
        }

        private void EventChargingCurrentSetpoint(CurrentValue chargingCurrentSetpoint)
        {
            OnChargingCurrentSetpointChanged(this, new CurrentEventArgs(chargingCurrentSetpoint));
        }
        /// <summary>
        /// Only 0x41–0x44 and 0x55 are known. For 0x42–0x44 the result depends on holding register
        /// 100: for example, 0x43 with the register at 0 gives ManualStartupRequired instead of
        /// Charging. Any other value is logged and gives Illegal.
        /// </summary>
        private ChargePointStatus ParseChargePointStatus(ushort state, bool chargingEnabled)
        {
            switch (state)
            {
                case 0x0041: return ChargePointStatus.Available;
                case 0x0042: return chargingEnabled ? ChargePointStatus.PluggedIn : ChargePointStatus.ManualStartupRequired;
                case 0x0043: return chargingEnabled ? ChargePointStatus.Charging : ChargePointStatus.ManualStartupRequired;
                case 0x0044: return chargingEnabled ? ChargePointStatus.ChargingAndVentilation : ChargePointStatus.ManualStartupRequired;
                case 0x0055: return ChargePointStatus.Error;
                default:
                    Logger.Error($"Invalid state: {state.ToHexString()}");
                    return ChargePointStatus.Illegal;
            }
        }

        /// <summary>
        /// Needs both holding register 100 and input register 139; if either read fails, no event
        /// is raised. On success, status, interruption and charging state are raised on every poll,
        /// whether or not they changed.
        /// </summary>
        private void ReadChargePointStatus()
        {
            ushort[] chargingEnabledRegister = ReadHoldingRegisters(100, 1, HandleReadException);
            ushort[] stateRegisters = _statusUnknownDelay.Delay(ReadInputRegisters(139, 1, HandleReadException));

            // The interruption state comes from the switcher, not from a device register.
            InterruptionState interruptionState = _switcher.Interrupted ? InterruptionState.Interrupted : InterruptionState.Continued;

            if (stateRegisters != null && chargingEnabledRegister != null)
            {
                ChargePointStatus state = ParseChargePointStatus(stateRegisters[0], chargingEnabledRegister[0] == 1);

                // Only the disconnected and connected groups report car connection; Startup,
                // Error, Interrupted and Illegal leave it unreported for this poll.
                switch (state)
                {
                    case ChargePointStatus.NotAvailable:
                    case ChargePointStatus.Terminated:
                    case ChargePointStatus.Available:
                        OnCarConnectionChanged(new CarConnectionEventArgs(CarConnection.Disconnected));
                        break;
                    case ChargePointStatus.Startup:
                        break;
                    case ChargePointStatus.PluggedIn:
                    case ChargePointStatus.ManualStartupRequired:
                    case ChargePointStatus.Charging:
                    case ChargePointStatus.ChargingWithReducedCurrent:
                    case ChargePointStatus.ChargingAndVentilation:
                        OnCarConnectionChanged(new CarConnectionEventArgs(CarConnection.Connected));
                        break;
                    case ChargePointStatus.Error:
                        break;
                    case ChargePointStatus.Interrupted:
                        break;
                    case ChargePointStatus.Illegal:
                        break;
                }

                // Relies on enum order: PluggedIn and every later status become Interrupted while
                // the switcher is interrupted. For example, Charging is reported as Interrupted,
                // and EventChargingState then gives Stopped.
                if (state >= ChargePointStatus.PluggedIn && interruptionState == InterruptionState.Interrupted)
                {
                    state = ChargePointStatus.Interrupted;
                }

                OnStatusChanged(new StatusEventArgs(state));
                OnInterruptionStateChanged(new InterruptionStateEventArgs(interruptionState));
                EventChargingState(state);
            }
        }

        private void ReadSessionTimeRegisters()
        {
            ushort[] registers = ReadInputRegisters(151, 2, HandleReadException);
            if (registers == null)
            {
                return;
            }

            // The low word comes first, in milliseconds: registers [0x86A0, 0x0001] give 0x186A0 =
            // 100000 ms = 100 s.
            TimeSpan time = TimeSpan.FromMilliseconds((UInt32)(registers[1] << 16 | registers[0]));

            OnLastChargingDurationChanged(new TimeSpanEventArgs(time));
        }

        /// <summary>
        /// Each register holds two ASCII characters, high byte first.
        /// </summary>
        private void ReadFirmwareVersion()
        {
            ushort[] result = ReadInputRegisters(832, 16, HandleReadException);
            if (result == null)
            {
                Logger.Error("Can't read firmware version");
                return;
            }

            bool terminate = false;
            // TakeWhile checks each register after the previous one went through Select, so a
            // terminator found while decoding stops the next register. A register of 255 or less
            // (high byte zero) also stops the text: [0x3132, 0x2E33, 0x0000] gives "12.3".
            string versionStr = string.Join("", result.ToArray().TakeWhile(arg => !terminate && arg > 255)
                                                               .Select(arg => FromRegisterValueToAscii(arg, out terminate)));
            // An empty text is reported as "-".
            var version = new FirmwareVersion(versionStr.Length == 0 ? "-" : versionStr);

            OnFirmwareVersionChanged(new FirmwareVersionEventArgs(version));
        }

        private void ReadRFIDRegisters()
        {
            // Ten registers from 129, decoded the same way as the firmware text, with "-" when
            // empty.
            ushort[] result = ReadInputRegisters(129, 10, HandleReadException);
            if (result == null)
            {
                Logger.Error("Can't read RFID");
                return;
            }

            bool terminate = false;
            string rfidStr = string.Join("", result.ToArray().TakeWhile(arg => !terminate && arg > 255)
                                                             .Select(arg => FromRegisterValueToAscii(arg, out terminate)));

            OnRFIDTagChanged(new RFIDEventArgs(rfidStr.Length == 0 ? "-" : rfidStr));
        }

        /// <summary>
        /// Decodes the high byte and then the low byte; bytes above 127 become '?'. A zero byte
        /// ends the text and sets terminate, so 0x4100 gives "A" with terminate true.
        /// </summary>
        private static string FromRegisterValueToAscii(ushort value, out bool terminate)
        {
            if (value == 0)
            {
                terminate = true;
                return String.Empty;
            }

            var chr1Uint8 = (byte)((value & 0xFF00) >> 8);
            if (chr1Uint8 == 0)
            {
                terminate = true;
                return String.Empty;
            }

            var chr1UtfStr = chr1Uint8 > 127 ? "?" : Convert.ToChar(chr1Uint8).ToString();

            var chr2Uint8 = (byte)(value & 0xFF);
            if (chr2Uint8 == 0)
            {
                terminate = true;
                return chr1UtfStr;
            }

            terminate = false;
            return chr1UtfStr + (chr2Uint8 > 127 ? '?' : Convert.ToChar(chr2Uint8)).ToString();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only a scheduler this instance created is disposed here.
                if (_schedulerOwner)
                {
                    _scheduler?.Dispose();
                }
                modbusMaster = null;
            }
            base.Dispose(disposing);
        }

        private void ReadChargingCurrentSetpoint()
        {
            // The manager is given a reader that returns null on a failed read and NaN for 0xFFFF,
            // along with the register writer.
            _setpointZeroCurrentManager.ReadChargingCurrentSetpoint(() =>
            {
                ushort[] registers = ReadHoldingRegisters(REGISTER_CHARGING_CURRENT, 1, HandleReadException);
                if (registers == null)
                    return null;

                return new Ampere(registers[0] != ushort.MaxValue ? registers[0] : double.NaN);
            }, WriteChargingCurrentSetpointToRegister);
        }

        private void ReadFaultRegisters()
        {
            ushort[] overtemperatureRegister = ReadInputRegisters(306, 1, HandleReadException);
            // A failed overtemperature read leaves the component error as it was; a nonzero value
            // sets it and zero clears it.
            if (overtemperatureRegister != null)
            {
                if (overtemperatureRegister[0] != 0)
                {
                    ErrorHandlerDelegates.SetError(Errors.ChargePointCore.FunctionUnspecificErrors.ComponentSpecificError);
                }
                else
                {
                    ErrorHandlerDelegates.UnsetError(Errors.ChargePointCore.FunctionUnspecificErrors.ComponentSpecificError);
                }
            }

            ushort[] resetRegister = ReadInputRegisters(150, 1, HandleReadException);
            ushort[] carErrorsRegister = _statusCarErrorDelay.Delay(ReadInputRegisters(146, 2, HandleReadException));

            if (resetRegister != null &&
                carErrorsRegister != null)
            {
                // The first car error register is the high word: [0x0001, 0x0002] gives
                // 0x00010002. Both the reset and car error reads must succeed for the event to be
                // raised.
                var faultState = new FaultState(resetRegister[0], (uint)carErrorsRegister[0] << 16 | carErrorsRegister[1]);

                OnFaultStateChanged(new FaultStateEventArgs(faultState));
            }
        }

        private bool WriteChargingCurrentSetpointToRegister(CurrentValue val)
        {
            // Convert.ToUInt16 rounds to the nearest integer with ties to even, so 15.5 A writes
            // 16 and 16.5 A also writes 16.
            return WriteRegister(REGISTER_CHARGING_CURRENT, Convert.ToUInt16(val.AsAmpere));
        }

        /// <summary>
        /// The check runs inside the scheduled task: NaN, negative values and values above 255 A
        /// record ValueOutOfRange and write nothing. For example, 300 A is rejected, while 16 A
        /// goes on to the manager.
        /// </summary>
        public override async Task SetChargingCurrentSetpoint(CurrentValue setpoint)
        {
            await (_scheduler?.DoOnce(() =>
            {
                if (setpoint.IsNaN || setpoint.AsAmpere < 0 || setpoint.AsAmpere > 255)
                {
                    Logger.Error($"ChargingCurrent out of range (<{ushort.MinValue} or >{ushort.MaxValue}): {setpoint.ToAmpereString()}");
                    ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Write, Errors.FunctionSpecificErrors.ValueOutOfRange, REGISTER_CHARGING_CURRENT);
                    return;
                }

                _setpointZeroCurrentManager.SetChargingCurrentSetpoint(setpoint, WriteChargingCurrentSetpointToRegister);
            }) ?? Task.CompletedTask);
        }

        /// <summary>
        /// Reads the device's current setpoint and pushes it into LoadCurrentLimits, logging when
        /// it had to be moved. Returns null if the read fails.
        /// </summary>
        private CurrentValue InitializeChargingCurrentSetpoint()
        {
            ushort[] setpointResult = ReadHoldingRegisters(REGISTER_CHARGING_CURRENT, 1, HandleReadException);
            if (setpointResult == null)
                return null;

            CurrentValue setpoint = new Ampere(setpointResult[0]);

            if (LoadCurrentLimits.PushIntoLimits(ref setpoint))
            {
                Logger.Info($"Limiting CurrentSetpoint to ETS ChargeCurrent limit {setpoint}.");
            }

            return setpoint;
        }

        public override async Task SwitchInterruptionState(InterruptionState state)
        {
            // The switcher decides the sequence; the callback only passes each interruption state
            // to the manager.
            await _switcher.DoInterruption(state, interruption => _setpointZeroCurrentManager.SwitchInterruptionState(
                interruption, InitializeChargingCurrentSetpoint, WriteChargingCurrentSetpointToRegister));
        }

        public override async Task SwitchNumberOfPhases(SelectablePhases phases)
        {
            await _switcher.DoSwitch(phases, state => _setpointZeroCurrentManager.SwitchInterruptionState(
                state, InitializeChargingCurrentSetpoint, WriteChargingCurrentSetpointToRegister));
        }

        /// <summary>
        /// Writes register 100, the same register the status poll reads as charging enabled. A
        /// failed write is only logged, and the returned task still completes.
        /// </summary>
        public override async Task SwitchOperationState(OperatingState state)
        {
            await (_scheduler?.DoOnce(() =>
            {
                Logger.Info("Switch operating state to: " + (state == OperatingState.Started ? "started" : "stopped"));
                if (!WriteRegister(100, (ushort)(state == OperatingState.Started ? 1 : 0)))
                {
                    Logger.Error("Can't set operation state");
                }
            }) ?? Task.CompletedTask);
        }

        public override event EventHandler<FaultStateEventArgs> FaultStateChanged;
        public override event EventHandler<StatusEventArgs> StatusChanged;
        public override event EventHandler<CarConnectionEventArgs> CarConnectionChanged;
        public override event EventHandler<OperatingStateEventArgs> ChargingStateChanged;
        public override event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged;
        /// <summary>
        /// Subscriptions go straight to the switcher, so the sender of these events is whatever the
        /// switcher passes.
        /// </summary>
        public override event EventHandler<NumberOfSelectablePhasesEventArgs> NumberOfPhasesChanged
        {
            add {        _switcher.NumberOfPhasesChanged += value; }
            remove {     _switcher.NumberOfPhasesChanged -= value; }
        }
        public override event EventHandler<CurrentEventArgs> ChargingCurrentSetpointChanged;
        public override event EventHandler<TimeSpanEventArgs> LastChargingDurationChanged;
        public override event EventHandler<FirmwareVersionEventArgs> FirmwareVersionChanged;
        public override event EventHandler<RFIDEventArgs> RFIDTagChanged;
        /// <summary>
        /// Forwarded to the switcher in the same way as NumberOfPhasesChanged.
        /// </summary>
        public override event EventHandler<ContactorEventArgs> SwitchContactorSignal
        {
            add {        _switcher.SwitchContactorSignal += value; }
            remove {     _switcher.SwitchContactorSignal -= value; }
        }

        private void OnFaultStateChanged(FaultStateEventArgs e)
        {
            FaultStateChanged?.Invoke(this, e);
        }
        private void OnStatusChanged(StatusEventArgs args)
        {
            StatusChanged?.Invoke(this, args);
        }
        private void OnCarConnectionChanged(CarConnectionEventArgs args)
        {
            CarConnectionChanged?.Invoke(this, args);
        }
        private void OnChargingStateChanged(OperatingStateEventArgs args)
        {
            ChargingStateChanged?.Invoke(this, args);
        }
        private void OnInterruptionStateChanged(InterruptionStateEventArgs args)
        {
            InterruptionStateChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Replaces the manager as sender with this charge point.
        /// </summary>
        private void OnChargingCurrentSetpointChanged(object sender, CurrentEventArgs args)
        {
            ChargingCurrentSetpointChanged?.Invoke(this, args);
        }

        private void OnLastChargingDurationChanged(TimeSpanEventArgs e)
        {
            LastChargingDurationChanged?.Invoke(this, e);
        }

        private void OnFirmwareVersionChanged(FirmwareVersionEventArgs e)
        {
            FirmwareVersionChanged?.Invoke(this, e);
        }

        private void OnRFIDTagChanged(RFIDEventArgs e)
        {
            RFIDTagChanged?.Invoke(this, e);
        }
    }
}

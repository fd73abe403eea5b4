/*
 * Drives an ABL charge point over Modbus ASCII and republishes what it reads as charge point
 * events and as electric meter events. A scheduler polls the status block every second, and polls
 * the firmware and temperature registers only if someone listens for them. Phase currents arrive
 * as tenths of an ampere, and the charging current travels as a duty cycle that two linear ranges
 * convert to and from amperes. Setpoint writes and interruptions go through a zero current
 * manager, and phase changes go through an external phase switcher, which is passed callbacks that
 * read and write the duty cycle. Energy is not read from the device; an energy counter builds it
 * up from the summed power of each poll.
 */
#pragma warning disable CA1062 // Validate arguments of public methods
using System;
using System.Threading.Tasks;
using ErrorHandler.Errors.ChargePointCore;
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Events.ElectricMeters;
using HardwareComponents.Exceptions;
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponents.Interfaces.ElectricMeters;
using HardwareComponentsShared;
using HardwareComponentsShared.Events;
using HardwareComponentsShared.Exceptions;
using ModbusCommunicationManager.Settings;
using NModbus;
using Schedulers;
using Timers;
using UnitValues;

namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// Implementation of a charge point using the ABL protocol to communicate with it.
    /// </summary>
    public sealed class ChargePointABL : ChargePointCore, IElectricMeter
    {
        #region Private Types

        /// <summary>
        /// ABL operating states, read as the low byte of the first word from register 46. The code
        /// relies on their numeric order: every value below OutletDisabled (161 to 196) is a state
        /// in which the car connection bit is published, and AblStatesToChargePointStatus maps 224
        /// to 227 to NotAvailable and 241 to 251 to Error.
        /// </summary>
        private enum ABLStates
        {
            WaitingForEv = 161,
            EVisAskingForCharging = 177,
            EVhasThePermissionToCharge = 178,
            EVisCharged = 194,
            EVisChargedReducedCurrentError = 195,
            EVisChargedReducedCurrentImbalance = 196,
            OutletDisabled = 224,
            ProductionTest = 225,
            EVCCSetupMode = 226,
            BusIdle = 227,
            UnintendedClosedContact = 241,
            InternalError = 242,
            DCResidualCurrentDetected = 243,
            UpstreamCommunicationTimeout = 244,
            LockOfSocketFailed = 245,
            CSOutOfRange = 246,
            StateDRequestedByEV = 247,
            CPOutOfRange = 248,
            OvercurrentDetected = 249,
            TemperatureOutsideLimits = 250,
            UnintendedOpenedContact = 251,
        }

        #endregion Private Types

        #region Private Constants

        /// <summary>
        /// Scale for device values in tenths of an ampere, and the divisor in both duty cycle
        /// formulas. For example, a phase word of 160 becomes 16 A.
        /// </summary>
        private const double ABL_REGISTER_SCALE = 10;
        private const ushort RegisterModifyState = 5;
        private const ushort RegisterValueInterruptedState = 0xe0e0;

        #endregion Private Constants

        #region Private Fields

        /// <summary>
        /// Runs every poll and every setpoint change, so device access stays on one schedule; the
        /// constructor always assigns it.
        /// </summary>
        private readonly IScheduler? _scheduler;
        /// <summary>
        /// True only when the constructor created the scheduler itself. Dispose then disposes it,
        /// and leaves a scheduler passed in by the caller to its owner.
        /// </summary>
        private readonly bool _schedulerOwner;
        /// <summary>
        /// Estimates total energy from the summed phase power that ReadRegistersFull pushes in on
        /// each poll, and raises EnergyValueChanged, which is forwarded as
        /// EnergyConsumptionTotalChanged.
        /// </summary>
        private readonly EnergyCounterPowerInput _energyCounter;
        /// <summary>
        /// Owns phase switching and the interruption flag checked on each poll; the phase count and
        /// contactor events are forwarded to it directly.
        /// </summary>
        private readonly IExternalPhaseSwitcher _switcher;
        /// <summary>
        /// Decides when the charging current setpoint is actually written, and holds the
        /// interruption state; it calls back into WriteChargingCurrentSetpoint and
        /// ReadRegistersDutyCycle.
        /// </summary>
        private readonly IChargingCurrentSetpointZeroCurrentManager _setpointZeroCurrentManager;

        /// <summary>
        /// Counts consecutive polls that show a swapped or unswapped L1/L3 pattern. One poll of
        /// delay is needed before _swapL1L3 changes, and it resets to 0 on any poll that matches
        /// neither pattern.
        /// </summary>
        private uint _swapL1L3DelayCounter;
        /// <summary>
        /// When true, the L1 and L3 currents are exchanged before they are published.
        /// </summary>
        private bool _swapL1L3;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Construct a new ABL charge point instance.
        /// </summary>
        /// <param name="p">Connection and Charge Point parameters</param>
        /// <param name="scheduler">Use this scheduler for polling and phase switch timing.</param>
        /// <param name="connectingTimer">Use this as timer for re-connecting.</param>
        /// <param name="timestamp">Timestamp source to use.</param>
        /// <param name="setpointZeroCurrentManager">Charging current setpoint and zero current manager to use.
        /// <para>If you use multiple instance of this class, you need to be sure to use only one shared instance of this!</para>
        /// <para>Only pass <see langword="null"/> if there is only one instance of this class around and you want to use the default zero current manager algorithm.</para></param>
        /// <param name="phaseSwitcher">Use this external phase switcher instance.
        /// <para>If you use multiple instance of this class, you need to be sure to use only one shared instance of this!</para>
        /// <para>Only pass <see langword="null"/> if there is only one instance of this class around and you want to use the automatic default phase switcher.</para></param>
        public ChargePointABL(ChargePointParameters p, IScheduler? scheduler = null, ITimer? connectingTimer = null, ITimeStampSource? timestamp = null, IChargingCurrentSetpointZeroCurrentManager? setpointZeroCurrentManager = null, IExternalPhaseSwitcher? phaseSwitcher = null)
           : base(p, connectingTimer)
        {
            // A scheduler created here uses the parameter slot, and _schedulerOwner records that
            // this instance must dispose it.
            _scheduler = scheduler ?? new Scheduler(p.Slot.Slot);
            _schedulerOwner = scheduler == null;
            // The timestamp source may be null here; it is passed to the energy counter unchanged.
            _energyCounter = new(timestamp);
            // Subscribed before any polling starts, so the first power value can already produce
            // energy events.
            _energyCounter.EnergyValueChanged += OnEnergyConsumptionTotalChanged;

            // The default manager is private to this instance; the constructor documentation
            // requires one shared manager when several charge points exist.
            _setpointZeroCurrentManager = setpointZeroCurrentManager ?? new ChargingCurrentSetpointZeroCurrentManager(p.Slot, p.CurrentLimits, false);
            // Setpoint changes reported by the manager, including those of a shared manager, are
            // re-raised with this instance as the sender.
            _setpointZeroCurrentManager.ChargingCurrentSetpointChanged += OnChargingCurrentSetpointChanged;

            // The default switcher is built on the same scheduler, so its timing shares the
            // schedule used for polling.
            _switcher = phaseSwitcher ?? ExternalPhaseSwitcherCreator.Create(p, _scheduler, null);
        }

        #endregion Public Constructors

        #region Custom Events

        /// <inheritdoc/>
        public override event EventHandler<FaultStateEventArgs>? FaultStateChanged;

        /// <inheritdoc/>
        public override event EventHandler<StatusEventArgs>? StatusChanged;

        /// <inheritdoc/>
        public override event EventHandler<CarConnectionEventArgs>? CarConnectionChanged;

        /// <inheritdoc/>
        public override event EventHandler<OperatingStateEventArgs>? ChargingStateChanged;

        /// <inheritdoc/>
        public override event EventHandler<InterruptionStateEventArgs>? InterruptionStateChanged;

        /// <inheritdoc/>
        public override event EventHandler<CurrentEventArgs>? ChargingCurrentSetpointChanged;

        /// <inheritdoc/>
        public override event EventHandler<FirmwareVersionEventArgs>? FirmwareVersionChanged;

        /// <inheritdoc/>
        public override event EventHandler<TemperatureWarningEventArgs>? TemperatureWarningChanged;

        /// <inheritdoc/>
        public override event EventHandler<NumberOfSelectablePhasesEventArgs>? NumberOfPhasesChanged
        {
            // Subscriptions go straight to the phase switcher, so handlers receive the switcher's
            // events, not events raised by this class.
            add
            {
                _switcher.NumberOfPhasesChanged += value;
            }

            remove
            {
                _switcher.NumberOfPhasesChanged -= value;
            }
        }

        /// <inheritdoc/>
        public override event EventHandler<ContactorEventArgs>? SwitchContactorSignal
        {
            // Forwarded to the phase switcher in the same way as NumberOfPhasesChanged.
            add
            {
                _switcher.SwitchContactorSignal += value;
            }

            remove
            {
                _switcher.SwitchContactorSignal -= value;
            }
        }

        #endregion Custom Events

        #region Public Methods

        /// <summary>
        /// Set actual known energy consumption.
        /// This is used to estimate the energy consumption,
        /// if timestamps are polled from an external source.
        /// </summary>
        /// <param name="value">Total energy value to set the energy counter to.</param>
        public void SetEnergyConsumptionTotal(EnergyValue value)
        {
            // Overwrites the counter's total; the following power updates add to this value.
            _energyCounter.Value = value;
        }

        #endregion Public Methods

        #region IElectricMeter Events

        /// <inheritdoc/>
        public event EventHandler<CurrentEventArgs>? ChargingCurrentSumChanged;

        /// <inheritdoc/>
        public event EventHandler<CurrentEventArgs>? ChargingCurrentHighestPhaseValueChanged;

        /// <inheritdoc/>
        public event EventHandler<CurrentEventArgs>? ChargingCurrentL1Changed;

        /// <inheritdoc/>
        public event EventHandler<CurrentEventArgs>? ChargingCurrentL2Changed;

        /// <inheritdoc/>
        public event EventHandler<CurrentEventArgs>? ChargingCurrentL3Changed;

        /// <inheritdoc/>
        public event EventHandler<PowerEventArgs>? ChargingPowerSumChanged;

        /// <inheritdoc/>
        public event EventHandler<PowerEventArgs>? ChargingPowerL1Changed;

        /// <inheritdoc/>
        public event EventHandler<PowerEventArgs>? ChargingPowerL2Changed;

        /// <inheritdoc/>
        public event EventHandler<PowerEventArgs>? ChargingPowerL3Changed;

        /// <inheritdoc/>
        public event EventHandler<EnergyEventArgs>? EnergyConsumptionTotalChanged;

#pragma warning disable CS0067, CA1822
        /// <inheritdoc/>
        public event EventHandler<ElectricMeterErrorEventArgs>? ElectricMeterErrorChanged
        {
            // This meter has no separate error reporting, so subscribing or unsubscribing throws
            // NotSupportedException instead of ignoring the handler.
            add
            {
                throw new NotSupportedException();
            }

            remove
            {
                throw new NotSupportedException();
            }
        }
#pragma warning restore CS0067, CA1822

#pragma warning disable CS0067, CA1822
        /// <inheritdoc/>
        public event EventHandler<ElectricMeterCommErrorEventArgs>? CommErrorChanged
        {
            // Communication errors are reported through ErrorHandlerDelegates and
            // ConnectionErrorOccurred instead, so this event also throws on subscribe and
            // unsubscribe.
            add
            {
                throw new NotSupportedException();
            }

            remove
            {
                throw new NotSupportedException();
            }
        }
#pragma warning restore CS0067, CA1822

#pragma warning disable CS0067, CA1822
        /// <inheritdoc/>
        public event EventHandler<ElectricMeterReachableErrorEventArgs>? ReachableErrorChanged
        {
            // Reachability is checked by CheckComponentAvailability, which throws; this event
            // throws NotSupportedException like the other meter error events.
            add
            {
                throw new NotSupportedException();
            }

            remove
            {
                throw new NotSupportedException();
            }
        }
#pragma warning restore CS0067, CA1822

        #endregion IElectricMeter Events

        #region Protected Methods

        /// <inheritdoc/>
        protected override void CheckModbusConnection()
        {
            // Asks the communication manager for a Modbus ASCII master at 38400 baud; a null
            // result is turned into an exception so that connection setup fails here.
            modbusMaster = modbusCommManager.GetModbusAscii(new ModbusSerialSettings(true, SupportedBaudrates.Baud_38400));

            if (modbusMaster == null)
            {
                throw new NullReferenceException("ModbusMaster instance is null");
            }
        }

        /// <inheritdoc/>
        public override void ReInitIpConnections()
        {
            // Nothing to do.
        }

        /// <inheritdoc/>
        public override void CheckComponentAvailability()
        {
            // Limits the probe to one retry so that an unreachable device is reported quickly; the
            // using block restores the master's setting afterwards.
            using (modbusMaster.WithRetries(1))
            {
                // Reads register 1 as two words. A timeout is thrown from inside the callback and
                // leaves ReadRegisters through its catch, while other errors, wrong lengths and
                // wrong register echoes all end as a null result.
                if (!ReadRegisters(1, (register, ex) =>
                {
                    if (ex is TimeoutException)
                    {
                        // A timeout means nothing answered on the bus.
                        throw new ComponentNotReachableException("Charge point not reachable (time-out)");
                    }
                    else
                    {
                        DebugLogReadException(register, ex);
                    }
                })
                    .HasValue)
                {
                    // Reached when a device answered but the read failed or echoed the wrong
                    // register, so the device on this address is not accepted as an ABL charge
                    // point.
                    throw new ComponentNotIdentifiableException("Charge point not identifiable");
                }
            }
        }

        /// <inheritdoc/>
        protected override void SetupPolling()
        {
            // The status block is always polled; it feeds status, car connection, the setpoint and
            // all current and power events.
            _scheduler?.Add(ReadRegistersFull, TimeSpan.FromSeconds(1));

            // Read device ID register only, if required
            if (FirmwareVersionChanged != null)
            {
                // The check runs once, at setup time; a handler added to FirmwareVersionChanged
                // later does not start this poll.
                _scheduler?.Add(ReadRegistersDeviceId, TimeSpan.FromSeconds(20));
            }

            // Read system flags register only, if required
            if (TemperatureWarningChanged != null)
            {
                // Like the firmware poll, this is scheduled only if TemperatureWarningChanged had
                // a handler when SetupPolling ran.
                _scheduler?.Add(ReadRegistersSystemFlags, TimeSpan.FromSeconds(5));
            }
        }

        /// <inheritdoc/>
        public override void StartPolling()
        {
            Logger.Debug("Start polling");
            // Polls are registered in SetupPolling, so that must run before this for any reading
            // to happen.
            _scheduler?.Start();

            // Both calls block until finished. Recovery runs before initialization, and each gets
            // a callback that changes the interruption state through the manager, reading the
            // current duty cycle and writing setpoints through this class.
            _switcher.RecoverPhaseSwitch((state) => _setpointZeroCurrentManager.SwitchInterruptionState(state, ReadRegistersDutyCycle, WriteChargingCurrentSetpoint)).GetAwaiter().GetResult();
            _switcher.InitializePhaseSwitching((state) => _setpointZeroCurrentManager.SwitchInterruptionState(state, ReadRegistersDutyCycle, WriteChargingCurrentSetpoint)).GetAwaiter().GetResult();
        }

        /// <inheritdoc/>
        public override void StopPolling()
        {
            Logger.Debug("Stop polling");
            _scheduler?.Stop();

            // Stops any phase switch in progress so that it does not continue after polling ends.
            _switcher.AbortPhaseSwitch();
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_schedulerOwner)
                {
                    // A scheduler supplied by the caller is left running for its other users.
                    _scheduler?.Dispose();
                }
                _energyCounter.EnergyValueChanged -= OnEnergyConsumptionTotalChanged;
                // Dropping the master means later read or write calls on this instance fail
                // instead of using the bus.
                modbusMaster = null;
            }
            base.Dispose(disposing);
        }

        #endregion Protected Methods

        #region Private Methods

        /// <summary>
        /// Default read error callback for polls. A timeout reports a connection error to the base
        /// class, and any other exception sets a communication read error for that register.
        /// </summary>
        private void HandleReadException(ushort register, Exception ex)
        {
            if (ex is TimeoutException)
            {
                Logger.Error($"Timeout reading register {register}");
                ConnectionErrorOccurred();
            }
            else
            {
                Logger.Error($"Can't read register {register}: {ex.Message}");
                ErrorHandlerDelegates.SetError(
                    ErrorHandler.ErrorToOperationRelationship.Read,
                    ErrorHandler.Errors.FunctionSpecificErrors.Communication,
                    register);
            }
        }

        /// <summary>
        /// Read one or more registers of the ABL EVSE.
        /// </summary>
        /// <param name="register">Number of the first (lowest) register to read.</param>
        /// <param name="len">Number of registers to read.</param>
        /// <param name="onReadExceptionCallback">Callback to call if exception occurs while reading. Set to <see langword="null"/>, to suppress callback.</param>
        /// <returns>An array of <see cref="ushort"/> with data words from the specified registers. <see langword="null"/> if error occurs.</returns>
        private ushort[]? ReadRegisters(ushort register, ushort len, OnReadException? onReadExceptionCallback)
        {
            try
            {
                // The slave address is ClientId narrowed to a byte.
                ushort[]? registerData = modbusMaster.ReadHoldingRegisters((byte)ClientId, register, len);

                if (registerData is null || registerData.Length != len)
                {
                    // Thrown inside the try, so a short or missing reply reaches the callback like
                    // any other read error.
                    throw new Exceptions.InvalidResponseLengthException(len, (uint?)registerData?.Length);
                }

                // The device puts the address of the register that answered in the high byte of
                // the first word, which lets the code detect replies meant for a different
                // request.
                byte receivedRegister = (byte)((registerData[0] >> 8) & 0xff);

                // Only the low 8 bits can match, since receivedRegister is a byte; the addresses
                // used here (1, 6, 46) fit.
                if (receivedRegister != register)
                {
                    Logger.Error($"Can't read {register}: Wrong register address received for {register}, got {receivedRegister}");
                    ErrorHandlerDelegates.SetError(
                        ErrorHandler.ErrorToOperationRelationship.Read,
                        ErrorHandler.Errors.FunctionSpecificErrors.Communication,
                        register);

                    // A mismatch sets the error and returns null without calling the callback, so
                    // callers cannot tell it apart from a caught failure.
                    return null;
                }

                // Clears any earlier read error for this register after a good reply.
                ErrorHandlerDelegates.SetError(
                    ErrorHandler.ErrorToOperationRelationship.Read,
                    ErrorHandler.Errors.FunctionSpecificErrors.NoError,
                    register);

                return registerData;
            }
            catch (Exception e)
            {
                onReadExceptionCallback?.Invoke(register, e);
            }

            // Reached only after an exception; a null callback makes the failure silent.
            return null;
        }

        /// <summary>
        /// Reads two words starting at register and packs them into one int, first word high.
        /// </summary>
        private int? ReadRegisters(ushort register, OnReadException? onReadExceptionCallback)
        {
            ushort[]? registerData = ReadRegisters(register, 2, onReadExceptionCallback);

            if (registerData is null)
            {
                return null;
            }

            // Example: words 0x0102 and 0x0304 give 0x01020304. The high byte of the first word is
            // the register echo checked above.
            return (registerData[0] << 16) | registerData[1];
        }

        /// <summary>
        /// Write a single register.
        /// </summary>
        /// <param name="register">Number of the holding register.</param>
        /// <param name="value">Value to write.</param>
        /// <returns><see langword="true"/> if succeeded, <see langword="false"/> otherwise.</returns>
        private bool WriteRegister(ushort register, ushort value)
        {
            // Writes are refused without a connection, and this returns false without touching the
            // error state.
            if (!Connected)
            {
                Logger.Error($"Ignoring write to register {register}, because we are not connected.");
                return false;
            }

            try
            {
                // The write uses the multiple-register function with a one-element array.
                modbusMaster.WriteMultipleRegisters((byte)ClientId, register, new ushort[] { value });
            }
            catch (TimeoutException)
            {
                Logger.Error($"Timeout writing register {register}");
                // A write timeout is treated like a read timeout and makes the base class handle
                // the connection loss.
                ConnectionErrorOccurred();
                return false;
            }
            catch (Exception e)
            {
                Logger.Error($"Can't write register {register}: {e}");
                ErrorHandlerDelegates.SetError(
                    ErrorHandler.ErrorToOperationRelationship.Write,
                    ErrorHandler.Errors.FunctionSpecificErrors.Communication,
                    register);
                return false;
            }

            // Reached only after a write that threw nothing, and clears the write error for this
            // register.
            ErrorHandlerDelegates.SetError(
                    ErrorHandler.ErrorToOperationRelationship.Write,
                    ErrorHandler.Errors.FunctionSpecificErrors.NoError,
                    register);
            return true;
        }

        /// <summary>
        /// Used as the duty cycle reader in switcher and manager callbacks; it reads the same
        /// five-word block as the full poll and reports errors through HandleReadException.
        /// </summary>
        private CurrentValue ReadRegistersDutyCycle() => ParseRegistersDutyCycle(ReadRegisters(46, 5, HandleReadException));

        /// <summary>
        /// Takes the commanded duty cycle from the low 12 bits of the second word and converts it
        /// to amperes. It returns null when the read failed, even though the type is not nullable,
        /// so callers receive null on failure.
        /// </summary>
        private static CurrentValue ParseRegistersDutyCycle(ushort[]? results)
        {
            if (results == null)
            {
                return null!;
            }

            // The top bit of this word is the car connection flag, which the mask keeps out of the
            // duty cycle.
            ushort dutyCycle = (ushort)(results[1] & 0x0fff);

            // Example: a duty cycle of 266 converts to 15.96 A, and AsRoundedAmpere then gives the
            // rounded ampere value.
            return new Ampere(new Ampere(ConvertDutyCycleToChargeCurrent(dutyCycle)).AsRoundedAmpere);
        }

        /// <summary>
        /// Compares the raw L1 and L3 readings, before any swap. Current on L3 (above 4 A) with
        /// almost none on L1 (below 1 A) means the wiring is swapped, and the opposite pattern
        /// means it is not.
        /// </summary>
        private void CheckWrongPhaseAssignment(CurrentValue phase1Current, CurrentValue phase3Current)
        {
            if (phase1Current < new Ampere(1) && phase3Current > new Ampere(4))
            {
                // The first matching poll only counts, so one odd sample cannot flip the
                // assignment.
                if (_swapL1L3DelayCounter < 1)
                {
                    _swapL1L3DelayCounter++;
                    return;
                }
                // The message is logged only when the assignment actually changes.
                if (!_swapL1L3)
                    Logger.Info($"Swapped L1 and L3 phase assignment detected. CurrentL1: {phase1Current}, CurrentL3: {phase3Current}");
                _swapL1L3 = true;
            }
            else if (phase3Current < new Ampere(1) && phase1Current > new Ampere(4))
            {
                // The counter is shared by both directions and is not reset when a decision is
                // made, so a following opposite pattern takes effect on its first poll.
                if (_swapL1L3DelayCounter < 1)
                {
                    _swapL1L3DelayCounter++;
                    return;
                }
                if (_swapL1L3)
                    Logger.Info($"Not swapped L1 and L3 phase assignment detected. CurrentL1: {phase1Current}, CurrentL3: {phase3Current}");
                _swapL1L3 = false;
            }
            else
            {
                // Anything between the two patterns, such as balanced three-phase or no current,
                // restarts the delay.
                _swapL1L3DelayCounter = 0;
            }
        }

        /// <summary>
        /// Read the status registers from the charge point's Modbus server once and publish their contents.
        /// </summary>
        private void ReadRegistersFull()
        {
            // Words read: 46 holds the state in its low byte, 47 holds the car flag and duty
            // cycle, and 48, 49 and 50 hold the L3, L2 and L1 currents in tenths of an ampere, in
            // that order.
            ushort[]? results = ReadRegisters(46, 5, HandleReadException);

            if (results == null)
            {
                // A failed read publishes nothing; HandleReadException has already reported it.
                return;
            }

            ushort phase3Dc = results[2];
            ushort phase2Dc = results[3];
            ushort phase1Dc = results[4];
            ABLStates ablstate = (ABLStates)(results[0] & 0xff);
            ChargePointStatus status = AblStatesToChargePointStatus(ablstate);

            // Relies on the order of ChargePointStatus: any status from PluggedIn upward,
            // including Error, is reported as Interrupted while the switcher holds an
            // interruption.
            if (status >= ChargePointStatus.PluggedIn && _switcher.Interrupted)
            {
                status = ChargePointStatus.Interrupted;
            }

            // Car connection is published only for operating states; for not-available and error
            // states the flag is not trusted and no event is raised.
            if (ablstate < ABLStates.OutletDisabled)
            {
                CarConnection carConnect = (results[1] & 0x8000) == 0x8000 ? CarConnection.Connected : CarConnection.Disconnected;
                OnCarConnectionChanged(new CarConnectionEventArgs(carConnect));
            }

            OnInterruptionStateChanged(new InterruptionStateEventArgs(_switcher.Interrupted ? InterruptionState.Interrupted : InterruptionState.Continued));

            OnStatusChanged(new StatusEventArgs(status));

            // Relies on the enum order: statuses from Charging up to Interrupted count as
            // charging, which includes a car merely plugged in while interrupted.
            bool isCharging = status is >= ChargePointStatus.Charging and <= ChargePointStatus.Interrupted;
            OnChargingStateChanged(new OperatingStateEventArgs(isCharging ? OperatingState.Started : OperatingState.Stopped));

            // Update error state
            if (status == ChargePointStatus.Error)
            {
                // The fault state carries the raw ABL state number, such as 249, so listeners can
                // see which error the device reported.
                OnFaultStateChanged(new FaultStateEventArgs(new FaultState((uint)ablstate, 0, 0, 0)));
                ErrorHandlerDelegates?.SetError(ErrorHandler.Errors.ChargePointCore.FunctionUnspecificErrors.ComponentSpecificError);
            }
            else
            {
                OnFaultStateChanged(new FaultStateEventArgs(new FaultState(0, 0, 0, 0)));
                ErrorHandlerDelegates?.UnsetError(ErrorHandler.Errors.ChargePointCore.FunctionUnspecificErrors.ComponentSpecificError);
            }

            // If switch is not ongoing, follow duty cycle
            if (_setpointZeroCurrentManager.InterruptionState == InterruptionState.Interrupted)
            {
                // Writing 0 A turns into a duty cycle of 1000, because
                // ConvertChargeCurrentToDutyCycle sends values outside its ranges to 1000, and
                // 1000 passes the range check in WriteChargingCurrentSetpoint. This write happens
                // on every poll while interrupted.
                WriteChargingCurrentSetpoint(new Ampere(0));

                // The manager is told the device setpoint is 0 A, so it does not treat the
                // interruption as a setpoint that differs from the device.
                _setpointZeroCurrentManager.ReadChargingCurrentSetpoint(() => new Ampere(0), WriteChargingCurrentSetpoint);
            }
            else
            {
                CurrentValue dutyCycle = ParseRegistersDutyCycle(results);
                // Outside an interruption, the duty cycle read back from the device is given to
                // the manager as the current setpoint, and the manager may write a correction.
                _setpointZeroCurrentManager.ReadChargingCurrentSetpoint(() => dutyCycle, WriteChargingCurrentSetpoint);
            }

            // Update charging power registers
            const ushort InvalidValue = 1000;
            // The replacement for the invalid marker, so an invalid phase counts as 0 A in the
            // currents, the maximum and the sum.
            const ushort MinimumWorkingValue = 0;

            // Phase power
            // Invalid value => no power -> 0A
            if (phase1Dc == InvalidValue)
            {
                phase1Dc = MinimumWorkingValue;
            }

            // The maximum and the sum are built from the raw tenths-of-ampere words and scaled
            // once at the end; they use the unswapped phase order, which does not change either
            // result.
            ushort highestSinglePhaseDc = phase1Dc;
            ushort phasesDcSum = phase1Dc;

            // Example: 160 gives 16 A.
            CurrentValue currentA1 = new Ampere(phase1Dc / ABL_REGISTER_SCALE);

            // Invalid value => no power -> 0A
            if (phase2Dc == InvalidValue)
            {
                phase2Dc = MinimumWorkingValue;
            }

            // Calculate max current of phases
            if (phase2Dc > highestSinglePhaseDc)
            {
                highestSinglePhaseDc = phase2Dc;
            }

            phasesDcSum += phase2Dc;

            CurrentValue currentA2 = new Ampere(phase2Dc / ABL_REGISTER_SCALE);

            // Invalid value => no power -> 0A
            if (phase3Dc == InvalidValue)
            {
                phase3Dc = MinimumWorkingValue;
            }

            // Calculate max current of phases
            if (phase3Dc > highestSinglePhaseDc)
            {
                highestSinglePhaseDc = phase3Dc;
            }
            phasesDcSum += phase3Dc;

            CurrentValue currentA3 = new Ampere(phase3Dc / ABL_REGISTER_SCALE);

            // Runs on every poll with currents, so the swap state follows the wiring seen during
            // charging.
            CheckWrongPhaseAssignment(currentA1, currentA3);

            // The swap changes only the published L1 and L3 values; the sum and maximum already
            // computed stay the same.
            if (_swapL1L3)
            {
                (currentA1, currentA3) = (currentA3, currentA1);
            }

            OnChargingCurrentL1Changed(new CurrentEventArgs(currentA1));
            OnChargingCurrentL2Changed(new CurrentEventArgs(currentA2));
            OnChargingCurrentL3Changed(new CurrentEventArgs(currentA3));

            // Each phase power is derived from its current by PowerValue.
            PowerValue power = new(currentA1);
            OnChargingPowerL1Changed(new PowerEventArgs(power));

            power = new(currentA2);
            OnChargingPowerL2Changed(new PowerEventArgs(power));

            power = new(currentA3);
            OnChargingPowerL3Changed(new PowerEventArgs(power));

            // Sum power

            CurrentValue highestPhaseCurrent = new Ampere(highestSinglePhaseDc / ABL_REGISTER_SCALE);
            // Example: phase words 160, 0 and 158 give a maximum of 16 A and a sum of 31.8 A.
            OnChargingCurrentHighestPhaseValueChanged(new CurrentEventArgs(highestPhaseCurrent));

            CurrentValue totalCurrent = new Ampere(phasesDcSum / ABL_REGISTER_SCALE);
            OnChargingCurrentSumChanged(new CurrentEventArgs(totalCurrent));

            PowerValue powerSum = new(totalCurrent);
            // The energy counter is fed the total power on every successful poll; failed polls
            // give it no update.
            _energyCounter.SetPower(powerSum);
            OnChargingPowerSumChanged(new PowerEventArgs(powerSum));
        }

        private void ReadRegistersDeviceId()
        {
            // Reads registers 1 and 2; the version is in bits 8 to 15 of the second word.
            int? results = ReadRegisters(1, HandleReadException);

            if (!results.HasValue)
            {
                return;
            }

            // Example: a second word of 0x1200 gives major 1 and revision 2, published as "1.2".
            uint revision = (uint)((results >> 8) & 0xf);
            uint majorVersion = (uint)((results >> 12) & 0xf);
            string hexVersionString = $"{majorVersion}.{revision}";

            OnFirmwareVersionChanged(new FirmwareVersionEventArgs(new HardwareComponentsShared.DataTypes.FirmwareVersion(hexVersionString)));
        }

        private void ReadRegistersSystemFlags()
        {
            ushort startAddr = 6;
            ushort len = 2;
            // Two words from register 6; the temperature flag is bit 7 of the second word.
            ushort[]? results = ReadRegisters(startAddr, len, HandleReadException);

            if (results == null)
            {
                return;
            }

            TemperatureWarning temperatureWarning = (results[1] & 0x80) == 0x80 ? TemperatureWarning.On : TemperatureWarning.Off;

            OnTemperatureWarningChanged(new TemperatureWarningEventArgs(temperatureWarning));
        }

        /// <summary>
        /// Groups the ABL states into the generic charge point statuses; both reduced-current
        /// charging states get their own status.
        /// </summary>
        private ChargePointStatus AblStatesToChargePointStatus(ABLStates state)
        {
            switch (state)
            {
                case ABLStates.OutletDisabled:
                case ABLStates.ProductionTest:
                case ABLStates.EVCCSetupMode:
                case ABLStates.BusIdle:
                    return ChargePointStatus.NotAvailable;

                case ABLStates.WaitingForEv:
                    return ChargePointStatus.Available;

                case ABLStates.EVisAskingForCharging:
                case ABLStates.EVhasThePermissionToCharge:
                    return ChargePointStatus.PluggedIn;

                case ABLStates.EVisCharged:
                    return ChargePointStatus.Charging;

                case ABLStates.UnintendedClosedContact:
                case ABLStates.InternalError:
                case ABLStates.DCResidualCurrentDetected:
                case ABLStates.UpstreamCommunicationTimeout:
                case ABLStates.LockOfSocketFailed:
                case ABLStates.CSOutOfRange:
                case ABLStates.StateDRequestedByEV:
                case ABLStates.CPOutOfRange:
                case ABLStates.OvercurrentDetected:
                case ABLStates.TemperatureOutsideLimits:
                case ABLStates.UnintendedOpenedContact:
                    return ChargePointStatus.Error;

                case ABLStates.EVisChargedReducedCurrentError:
                case ABLStates.EVisChargedReducedCurrentImbalance:
                    return ChargePointStatus.ChargingWithReducedCurrent;

                default:
                    // Any state byte outside the enum lands here, is logged in hex, and becomes
                    // Illegal, which ReadRegistersFull then reports like any other status.
                    Logger.Error($"Invalid state: 0x{state:X}");
                    return ChargePointStatus.Illegal;
            }
        }

        /// <inheritdoc/>
        public override async Task SwitchInterruptionState(InterruptionState state) => await _switcher.DoInterruption(state, s => _setpointZeroCurrentManager.SwitchInterruptionState(s, ReadRegistersDutyCycle, WriteChargingCurrentSetpoint));

        /// <summary>
        /// Raises a duty cycle until its current reaches the configured minimum. A value of 1000
        /// passes through unchanged so that the zero current write is not raised. Example: 266
        /// gives 15.96 A; with a 16 A minimum it becomes 267, which gives 16.02 A.
        /// </summary>
        private ushort ForceLowerCurrentLimit(ushort dutyCycle)
        {
            if (dutyCycle == 1000)
            {
                return dutyCycle;
            }

            if (LoadCurrentLimits.Min != null)
            {
                // Duty cycles from 961 to 999 convert to 0 A, so if the loop reaches them it keeps
                // counting to 1001, and WriteChargingCurrentSetpoint rejects that value.
                while (ConvertDutyCycleToChargeCurrent(dutyCycle) < LoadCurrentLimits.Min.AsAmpere)
                {
                    dutyCycle++;
                    if (dutyCycle > 1000)
                    {
                        // Values above 1000 are returned as they are, and the range check of the
                        // caller rejects them.
                        return dutyCycle;
                    }
                }
            }

            return dutyCycle;
        }

        /// <inheritdoc/>
        public override async Task SetChargingCurrentSetpoint(CurrentValue setpoint)
        {
            setpoint = new Ampere(setpoint.AsRoundedAmpere);
            // Runs the check and the write as a single scheduler job, so they do not interleave
            // with polling.
            await (_scheduler?.DoOnce(() =>
            {
                // The accepted range follows the conversion ranges: 6 A is a duty cycle of 100 and
                // 80 A is 960. The error is filed under register 20, the setpoint register.
                if (setpoint.IsNaN || setpoint.AsAmpere < 6 || setpoint.AsAmpere > 80)
                {
                    Logger.Error("ChargingCurrent out of range (<6 or >80): " + setpoint.ToAmpereString());
                    ErrorHandlerDelegates.SetError(
                        ErrorHandler.ErrorToOperationRelationship.Write,
                        ErrorHandler.Errors.FunctionSpecificErrors.ValueOutOfRange,
                        20);
                    return;
                }

                // force conversion of decimal to double value
                setpoint = new Ampere(ConvertDutyCycleToChargeCurrent(ConvertChargeCurrentToDutyCycle(setpoint.AsAmpere)));

                // The manager decides whether and when to write; it calls
                // WriteChargingCurrentSetpoint itself.
                _setpointZeroCurrentManager.SetChargingCurrentSetpoint(setpoint, WriteChargingCurrentSetpoint);
            }) ?? Task.CompletedTask);
        }

        /// <inheritdoc/>
        public override async Task SwitchNumberOfPhases(SelectablePhases phases) => await _switcher.DoSwitch(phases, state => _setpointZeroCurrentManager.SwitchInterruptionState(state, ReadRegistersDutyCycle, WriteChargingCurrentSetpoint));

        /// <summary>
        /// Converts amperes to the duty cycle written to register 20. This is the only place the
        /// setpoint reaches the device, whether it comes from the manager, the switcher callbacks
        /// or the interrupted branch of the poll.
        /// </summary>
        private bool WriteChargingCurrentSetpoint(CurrentValue setpoint)
        {
            setpoint = new Ampere(setpoint.AsRoundedAmpere);
            // Currents outside the two ranges, including 0 A and NaN, become 1000.
            ushort dutyCycle = ConvertChargeCurrentToDutyCycle(setpoint.AsAmpere);
            dutyCycle = ForceLowerCurrentLimit(dutyCycle);
            // NaN already became 1000 in the conversion and is caught here by the explicit check.
            // The 80 lower bound cannot be reached from the conversion, whose smallest result is
            // 100.
            if (setpoint.IsNaN || dutyCycle < 80 || dutyCycle > 1000)
            {
                Logger.Error($"ChargingCurrent out of range DutyCycle (<80 or >1000): {dutyCycle} ({setpoint.ToAmpereString()})");
                ErrorHandlerDelegates.SetError(
                    ErrorHandler.ErrorToOperationRelationship.Write,
                    ErrorHandler.Errors.FunctionSpecificErrors.ValueOutOfRange,
                    20);
                return false;
            }

            Logger.Info($"Set new ChargingCurrent to {setpoint.ToAmpereString()} ({dutyCycle}/1000 Dutycycle)");

            // Set write Data address to defined value (e.g.)DutyCycle
            if (!WriteRegister(20, dutyCycle))
            {
                Logger.Error("Can't set ChargingCurrent");
                return false;
            }

            return true;
        }

        #endregion Private Methods

        #region Private Methods: Event Invocation

        private void OnFaultStateChanged(FaultStateEventArgs e)
        {
            FaultStateChanged?.Invoke(this, e);
        }

        private void OnStatusChanged(StatusEventArgs e)
        {
            StatusChanged?.Invoke(this, e);
        }

        private void OnCarConnectionChanged(CarConnectionEventArgs e)
        {
            CarConnectionChanged?.Invoke(this, e);
        }

        private void OnChargingStateChanged(OperatingStateEventArgs e)
        {
            ChargingStateChanged?.Invoke(this, e);
        }

        private void OnInterruptionStateChanged(InterruptionStateEventArgs e)
        {
            InterruptionStateChanged?.Invoke(this, e);
        }

        private void OnChargingCurrentSetpointChanged(object? sender, CurrentEventArgs e)
        {
            ChargingCurrentSetpointChanged?.Invoke(this, e);
        }

        private void OnChargingCurrentSumChanged(CurrentEventArgs e)
        {
            ChargingCurrentSumChanged?.Invoke(this, e);
        }

        private void OnChargingCurrentHighestPhaseValueChanged(CurrentEventArgs e)
        {
            ChargingCurrentHighestPhaseValueChanged?.Invoke(this, e);
        }

        private void OnChargingCurrentL1Changed(CurrentEventArgs e)
        {
            ChargingCurrentL1Changed?.Invoke(this, e);
        }

        private void OnChargingCurrentL2Changed(CurrentEventArgs e)
        {
            ChargingCurrentL2Changed?.Invoke(this, e);
        }

        private void OnChargingCurrentL3Changed(CurrentEventArgs e)
        {
            ChargingCurrentL3Changed?.Invoke(this, e);
        }

        private void OnChargingPowerSumChanged(PowerEventArgs e)
        {
            ChargingPowerSumChanged?.Invoke(this, e);
        }

        private void OnChargingPowerL1Changed(PowerEventArgs e)
        {
            ChargingPowerL1Changed?.Invoke(this, e);
        }

        private void OnChargingPowerL2Changed(PowerEventArgs e)
        {
            ChargingPowerL2Changed?.Invoke(this, e);
        }

        private void OnChargingPowerL3Changed(PowerEventArgs e)
        {
            ChargingPowerL3Changed?.Invoke(this, e);
        }

        private void OnFirmwareVersionChanged(FirmwareVersionEventArgs e)
        {
            FirmwareVersionChanged?.Invoke(this, e);
        }

        private void OnTemperatureWarningChanged(TemperatureWarningEventArgs e)
        {
            TemperatureWarningChanged?.Invoke(this, e);
        }

        private void OnEnergyConsumptionTotalChanged(object? sender, EnergyEventArgs e)
        {
            EnergyConsumptionTotalChanged?.Invoke(this, e);
        }

        #endregion Private Methods: Event Invocation

        #region Private Methods: Conversion

        /// <summary>
        /// Low range: duty cycle 100 to 850 maps linearly to 6 A to 51 A (times 0.6, divided by
        /// 10). High range: 851 to 960 maps to 52.75 A to 80 A ((dc − 640) × 2.5 / 10). Everything
        /// else gives 0 A.
        /// </summary>
        private static double ConvertDutyCycleToChargeCurrent(ushort dc)
        {
            if (dc == 0)
            {
                // No control signal output, will not happen in the algorithm
                return 0;
            }
            else if (dc < 100)
            {
                // Error, will not happen in the algorithm
                return 0;
            }
            else if (dc <= 850)
            {
                // Low range multiplicator
                return ((double)dc * 0.6) / ABL_REGISTER_SCALE;
            }
            else if (dc <= 960)
            {
                // High range multiplicator
                return (((double)dc - 640) * 2.5) / ABL_REGISTER_SCALE;
            }
            else
            {
                // Error, will not happen in the algorithm
                return 0;
            }
        }

        /// <summary>
        /// The inverse of ConvertDutyCycleToChargeCurrent, truncating to a whole duty cycle.
        /// Example: 16 A becomes 160, then 266.67, then 266, and 60 A becomes 600, then 880.
        /// Anything below 6 A or above 80 A becomes 1000.
        /// </summary>
        private static ushort ConvertChargeCurrentToDutyCycle(double value)
        {
            // Works in tenths of an ampere so that the range limits read 60, 510 and 800.
            value *= ABL_REGISTER_SCALE;
            ushort retval;

            if (value >= 60 && value <= 510)
            {
                retval = (ushort)(value / 0.6);
            }
            else if (value > 510 && value <= 800)
            {
                retval = (ushort)((value / 2.5) + 640);
            }
            else
            {
                // Also reached for NaN, because every comparison above is false.
                retval = 1000;
            }

            return retval;
        }

        #endregion Private Methods: Conversion
    }
}

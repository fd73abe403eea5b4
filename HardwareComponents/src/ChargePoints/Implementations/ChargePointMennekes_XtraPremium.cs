/*
 * Drives a Modbus TCP charge point and also serves as an electric meter built from the same
 * readings. A scheduler runs periodic read tasks. Each task reads registers through the ReadModbus
 * helpers, reports success or failure to ErrorHandlerDelegates and raises the matching event.
 * Commands for operation state, current setpoint, interruption and phase count run as one-shot
 * scheduler tasks or through the external phase switcher, and each one ends in WriteRegister. The
 * status poll and the commands share _alreadyStarted, _autoStartChargingEnabled, the phase
 * detector and Interruption, so what the status poll reads decides which commands go through.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using ErrorHandler;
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
using UnitValues;
using Timer = Timers;

namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// The per-phase power events and the meter error events throw NotSupportedException when
    /// subscribed. The current, power-sum and energy meter events work normally.
    /// </summary>
    public sealed class ChargePointMennekes_XtraPremium : ChargePointCore, IElectricMeter
    {
        /// <summary>
        /// Holding register that stores the charging current in whole amperes.
        /// ReadChargingCurrentSetpoint reads it, WriteChargingCurrentSetpoint writes it, and it is
        /// also the register reported with ValueOutOfRange errors.
        /// </summary>
        private readonly ushort REGISTER_CHARGING_CURRENT = 1024;
        private readonly IPEndPoint _ipEndPoint;
        private readonly TemperatureWarningLimits _temperatureLimits;
        private readonly IScheduler _scheduler;
        /// <summary>
        /// True only when the constructor created the scheduler itself. Dispose then disposes it,
        /// and an injected scheduler is left to its owner.
        /// </summary>
        private readonly bool _schedulerOwner;
        /// <summary>
        /// Receives the charged-energy reading from each poll. Its EnergyValueChanged event is what
        /// reaches EnergyConsumptionTotalChanged.
        /// </summary>
        private readonly EnergyCounterEnergyInput _energyCounter = new EnergyCounterEnergyInput();
        private readonly MennekesXtraChargingPhasesDetector _phaseDetector;
        /// <summary>
        /// PHASEDETECTOR_DELAY and PHASEDETECTOR_KARENZ are only used for a detector that the
        /// constructor creates. An injected detector keeps its own settings.
        /// </summary>
        private static readonly uint PHASEDETECTOR_DELAY = 4;
        private static readonly uint PHASEDETECTOR_KARENZ = 5;
        /// <summary>
        /// Blocks a second Started command. It is set when the status poll sees active charging or
        /// Terminated, and cleared on disconnect or ManualStartupRequired.
        /// </summary>
        private bool _alreadyStarted = false;
        /// <summary>
        /// Refreshed every 20 s from discrete input 525. While it is true, SwitchOperationState
        /// refuses to write.
        /// </summary>
        private bool _autoStartChargingEnabled = false;
        /// <summary>
        /// Handles interruption and phase switching. Every write it needs goes back through
        /// WriteInterruptionToChargepoint.
        /// </summary>
        private readonly IExternalPhaseSwitcher _switcher;

        public ChargePointMennekes_XtraPremium(ChargePointParameters p, IScheduler scheduler = null, Timer.ITimer connectingTimer = null,
            MennekesXtraChargingPhasesDetector phaseDetector = null, IExternalPhaseSwitcher phaseSwitcher = null) : base(p, connectingTimer)
        {
            _ipEndPoint = p.EndPoint;
            _temperatureLimits = p.TempLimits;
            // The default scheduler is built from the charge point's slot and is owned by this
            // instance, so _schedulerOwner is set from whether one was injected.
            _scheduler = scheduler ?? new Scheduler(p.Slot.Slot); //add default scheduler with chargepoint slot
            _schedulerOwner = scheduler == null;
            _phaseDetector = phaseDetector ?? new MennekesXtraChargingPhasesDetector(Logger, PHASEDETECTOR_DELAY, PHASEDETECTOR_KARENZ);
            // Subscribed here and removed again in Dispose. Counter changes are raised again with
            // this charge point as sender.
            _energyCounter.EnergyValueChanged += OnEnergyConsumptionTotalChanged;
            // The default switcher is built from the same parameters and receives the same
            // scheduler instance.
            _switcher = phaseSwitcher ?? ExternalPhaseSwitcherCreator.Create(p, _scheduler);
        }

        protected override void CheckModbusConnection()
        {
            //don't do anything, Xtra Premium doesn't provide any register to read-out the stopping conditions.
        }

        public override void ReInitIpConnections()
        {
            // The old master is disposed and cleared first, so a failed reconnect leaves
            // modbusMaster null rather than pointing at a closed connection.
            if (modbusMaster != null)
            {
                modbusMaster.Dispose();
                modbusMaster = null;
            }

            try
            {
                // A new IPEndPoint is built from the stored address and port for each connection
                // attempt.
                modbusMaster = modbusCommManager.CreateModbusIP(
                    new ModbusIpSettings(new IPEndPoint(_ipEndPoint.Address, _ipEndPoint.Port)));
            }
            catch (Exception e)
            {
                // Any creation failure is turned into ComponentNotReachableException, and the
                // original is kept as the inner exception.
                throw new ComponentNotReachableException("Connecting to charge point failed", e);
            }

            if (modbusMaster == null) throw new ComponentNotReachableException("ModbusMaster instance is null");
        }

        public override void CheckComponentAvailability()
        {
            // Clears the phase detector before the identity check, so phase detection starts over
            // after every availability check.
            _phaseDetector.Reset();
            //read serial number register and check if we got valid data
            var serialNumberRegister = (ushort)779;
            // Reads the serial-number pair through DebugLogReadException instead of
            // HandleReadException. A null result, whether from a failed read or a wrong length,
            // means the device counts as not identifiable.
            var ret = ReadInputRegisters(serialNumberRegister, DebugLogReadException);
            if (ret == null) throw new ComponentNotIdentifiableException("Charge point not identifiable");
        }

        protected override void SetupPolling()
        {
            // Tasks are added only for events that have subscribers at the moment this runs.
            // Handlers attached later get no data from tasks skipped here. The setpoint read also
            // runs when only the highest-phase current event has a subscriber.
            if(ChargingCurrentSetpointChanged != null || ChargingCurrentHighestPhaseValueChanged != null)
                _scheduler.Add(ReadChargingCurrentSetpoint, TimeSpan.FromSeconds(5));
            if(SerialNumberChanged != null)
                _scheduler.Add(ReadSerialNumber, TimeSpan.FromSeconds(20));
            // Always scheduled, because SwitchOperationState depends on the autostart flag no
            // matter who is listening.
            _scheduler.Add(ReadAutostartChargingState, TimeSpan.FromSeconds(20));
            // The power-sum register also feeds the derived current-sum and per-phase current
            // events, so any of those subscribers starts this task.
            if(ChargingPowerSumChanged != null || ChargingCurrentSumChanged != null || 
                ChargingCurrentHighestPhaseValueChanged != null || 
                ChargingCurrentL1Changed != null || ChargingCurrentL2Changed != null || ChargingCurrentL3Changed != null)
                _scheduler.Add(ReadChargingPowerSum, TimeSpan.FromSeconds(5));
            if(EnergyConsumptionTotalChanged != null)
                _scheduler.Add(ReadChargedEnergyCurrent, TimeSpan.FromSeconds(5));
            if(InternalTemperatureChanged != null || TemperatureWarningChanged != null)
                _scheduler.Add(ReadInternalTemperature, TimeSpan.FromSeconds(5));
            if(FaultStateChanged != null)
                _scheduler.Add(ReadFaultRegisters, TimeSpan.FromSeconds(5));
            // Always polled every second. Car connection, charging state, interruption events and
            // _alreadyStarted all depend on it.
            _scheduler.Add(ReadChargePointStatus, TimeSpan.FromSeconds(1));
        }

        public override void StartPolling()
        {
            Logger.Debug("Start polling");
            // The scheduler starts before the switcher calls, which block until the switcher's
            // recover step and then its initialize step have finished.
            _scheduler.Start();
            _switcher.RecoverPhaseSwitch(WriteInterruptionToChargepoint).GetAwaiter().GetResult();
            _switcher.InitializePhaseSwitching(WriteInterruptionToChargepoint).GetAwaiter().GetResult();
        }

        public override void StopPolling()
        {
            Logger.Debug("Stop polling");
            // Stops the scheduler first so no further poll or one-shot tasks start, then aborts
            // any phase switch in progress.
            _scheduler?.Stop();
            _switcher.AbortPhaseSwitch();
        }

        #region ReadModbus

        private ushort[] ReadHoldingRegisters(ushort register, ushort len, OnReadException onReadExceptionCallback)
        {
            try
            {
                var retVal = modbusMaster.ReadHoldingRegisters((byte)ClientId, register, len);
                // A null response also fails this check, because a null length never equals len.
                // The exception is caught below, so the callback decides how to classify it.
                if (retVal?.Length != len)
                {
                    throw new InvalidResponseLengthException((uint)len, (uint?)retVal?.Length);
                }
                ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Read, 
                    ErrorHandler.Errors.FunctionSpecificErrors.NoError, register);
        
                return retVal;
            }
            catch (Exception e)
            {
                // Every failure is passed to the caller's callback, and null is returned. Callers
                // treat null as "skip this cycle".
                onReadExceptionCallback(register, e);
                return null;
            }
        }

        private void HandleReadException(ushort register, Exception ex)
        {
            // Timeouts, invalid operations and I/O errors count as connection loss. The exception
            // is an I/O error whose message contains "Unexpected byte count", which is logged as a
            // failed read of that register instead.
            if (ex is InvalidOperationException || ex is TimeoutException || (ex is System.IO.IOException && !ex.Message.Contains("Unexpected byte count")))
            {
                Logger.Error($"Connection problem during read register {register}: {ex.Message}");
                ConnectionErrorOccurred();
            }
            else
            {
                Logger.Error($"Can't read register {register}: {ex.Message}");
                ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Read, 
                    ErrorHandler.Errors.FunctionSpecificErrors.Communication, register);
            }
        }

        private ushort[] ReadInputRegisters(ushort register, ushort len, OnReadException onReadExceptionCallback)
        {
            try
            {
                var retVal = modbusMaster.ReadInputRegisters((byte)ClientId, register, len);
                // Same length rule as ReadHoldingRegisters: a null or short response throws and
                // ends up in the callback.
                if (retVal?.Length != len) throw new InvalidResponseLengthException((uint)len, (uint?)retVal?.Length);
                ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Read, 
                    ErrorHandler.Errors.FunctionSpecificErrors.NoError, register);
                return retVal;
            }
            catch (Exception e)
            {
                onReadExceptionCallback(register, e);
                return null;
            }
        }

        private uint? ReadInputRegisters(ushort register, OnReadException onReadExceptionCallback)
        {
            var registers = ReadInputRegisters(register, 2, onReadExceptionCallback);
            // Joins two words, low word first. For example, [0x0010, 0x0002] gives 0x00020010 =
            // 131088.
            return registers == null ? (uint?) null : (uint) registers[1] << 16 | registers[0];
        }

        private bool? ReadDiscreteInputRegisters(ushort register, OnReadException onReadExceptionCallback, ushort len = 1)
        {
            try
            {
                // Returns the first coil value and records NoError. A length mismatch is logged
                // and flagged as a Communication error directly, without calling the callback.
                var retVal = modbusMaster.ReadInputs((byte)ClientId, register, 1);
                if (retVal?.Length != len)
                {
                    Logger.Error(
                        $"Can't read discrete input register {register}: Wrong message length received for {register}, got {retVal?.Length} but expected {len}");
                    ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Read, 
                        ErrorHandler.Errors.FunctionSpecificErrors.Communication, register);
                    return null;
                }
                ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Read, 
                    ErrorHandler.Errors.FunctionSpecificErrors.NoError, register);
                return retVal[0];
            }
            catch (Exception e)
            {
                onReadExceptionCallback(register, e);
                return null;
            }
        }

        #endregion

        #region WriteModbus

        private bool WriteRegister(ushort register, ushort value)
        {
            // Writes are refused while disconnected. This only logs and returns false, without
            // touching the error handler.
            if (Connected == false)
            {
                Logger.Error($"Ignoring write to register {register}, because we are not connected.");
                return false;
            }

            try
            {
                modbusMaster.WriteSingleRegister((byte) ClientId, register, value);
            }
            catch (Exception e)
            {
                // Unlike reads, every IOException during a write counts as connection loss.
                if (e is InvalidOperationException || e is TimeoutException || e is System.IO.IOException)
                {
                    Logger.Error($"Connection problem during write register {register}");
                    ConnectionErrorOccurred();
                }
                else
                {
                    Logger.Error($"Can't write register {register}: {e}");
                    ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Write, 
                        ErrorHandler.Errors.FunctionSpecificErrors.Communication, register);
                }
                return false;
            }
            ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Write, 
                ErrorHandler.Errors.FunctionSpecificErrors.NoError, register);
            return true;
        }

        #endregion

        #region ReadParameters

        private void ReadChargingCurrentSetpoint()
        {
            // The value is taken as whole amperes. A failed read skips the limit check, the
            // detector update and the event.
            var retVal = ReadHoldingRegisters(REGISTER_CHARGING_CURRENT, 1, HandleReadException);
            if (retVal == null) return;

            var value = retVal[0];
            var current = (CurrentValue)new Ampere(value);

            //enforce setpoint limit when an inconsistent state due to ets accident is detected
            var lowerCurrentSetpoint = current;
            // A setpoint of 0 is never pushed into limits. For any other value, if PushIntoLimits
            // returns true, the adjusted value in lowerCurrentSetpoint is written back to the
            // device.
            if (value != 0 && LoadCurrentLimits.PushIntoLimits(ref lowerCurrentSetpoint))
            {
                Logger.Info($"Enforcing CurrentSetpoint to ETS ChargeCurrent limit {lowerCurrentSetpoint}.");
                WriteChargingCurrentSetpoint(lowerCurrentSetpoint);
            }

            // The detector gets the raw read value, not the value written back.
            _phaseDetector.NewCurrentSetpoint(current);

            // The event also carries the raw read value. A corrected setpoint shows up on the next
            // 5 s poll.
            OnChargingCurrentSetpointChanged(new CurrentEventArgs(current));
        }

        private void ReadSerialNumber()
        {
            var serialNumberRegister = (ushort) 779;
            var retVal = ReadInputRegisters(serialNumberRegister, HandleReadException);
            if (retVal == null) return;
            // The combined 32-bit word is published as its decimal string.
            OnSerialNumberChanged(new SerialNumberEventArgs(retVal.ToString()));
        }

        private void ReadAutostartChargingState()
        {
            var autoStartChargingEnabledRegister = (ushort)525;
            var retVal = ReadDiscreteInputRegisters(autoStartChargingEnabledRegister, HandleReadException);
            if (retVal != null)
            {
                // The flag keeps its last value when the read fails.
                _autoStartChargingEnabled = (bool)retVal;
            }
        }

        private void ReadChargingPowerSum()
        {
            var chargingPowerSumRegister = (ushort)783;
            var retVal = ReadInputRegisters(chargingPowerSumRegister, HandleReadException);
            if (retVal != null)
            {
                // The raw 32-bit value is taken as watts.
                PowerValue chargingPowerSum = new UnitValues.Watt(retVal.Value);
                OnChargingPowerSumChanged(new PowerEventArgs(chargingPowerSum));

                // The current sum is derived from the power value, not read from a register.
                var chargingCurrentSum = new CurrentValue(chargingPowerSum);
                OnChargingCurrentSumChanged(new CurrentEventArgs(chargingCurrentSum));

                // Detection runs on each new current sum, and Phases is read right after it, so
                // the split below uses the updated phase count.
                _phaseDetector.Detect(chargingCurrentSum);

                int phaseCount = (int)_phaseDetector.Phases;
                // The sum is spread evenly over the detected phases. For example, 30 A on 3 phases
                // gives 10 A on L1, L2 and L3. On 1 phase, L1 and the highest-phase value get 30 A
                // and L2 and L3 get zero.
                CurrentValue phaseSplitCurrent = chargingCurrentSum / phaseCount;

                OnChargingCurrentHighestPhaseValueChanged(new CurrentEventArgs(phaseSplitCurrent));
                OnChargingCurrentL1Changed(new CurrentEventArgs(phaseSplitCurrent));
                // L2 is non-zero from two phases up, and L3 only when exactly three phases are
                // detected.
                OnChargingCurrentL2Changed(new CurrentEventArgs(phaseCount >= 2 ? phaseSplitCurrent : CurrentValue.CurrentZero));
                OnChargingCurrentL3Changed(new CurrentEventArgs(phaseCount == 3 ? phaseSplitCurrent : CurrentValue.CurrentZero));
            }
        }

        private void ReadChargedEnergyCurrent()
        {
            var chargedEnergyCurrentRegister = (ushort)781;
            var retVal = ReadInputRegisters(chargedEnergyCurrentRegister, HandleReadException);
            if (retVal != null)
            {
                // The raw 32-bit value is taken as watt-hours. Only the counter is updated here,
                // and the event comes from its change handler.
                EnergyValue energyConsumptionTotal = new UnitValues.WattHour(retVal.Value);
                _energyCounter.SetEnergy(energyConsumptionTotal);
            }
        }

        private void ReadInternalTemperature()
        {
            var internalTemperatureRegister = (ushort) 768;
            var retVal = ReadInputRegisters(internalTemperatureRegister, 1, HandleReadException);
            if (retVal == null) return;

            TemperatureValue internalTemperature;
            try
            {
                // The unsigned word is read as a signed 16-bit value. For example, 65526 becomes
                // -10 °C.
                internalTemperature = new DegCelsius(unchecked((short) retVal[0])); //conversion is needed because register is UNSIGNED!
            }
            catch (Exception e)
            {
                Logger.Error("Error while converting temperature value. ex: " + e.Message);
                return;
            }

            // Values outside -55 to 125 °C are reported as NaN, and the warning check is skipped
            // for that cycle.
            if (internalTemperature.AsDegCelsius < -55 || internalTemperature.AsDegCelsius > 125)
            {
                Logger.Error($"Internal Temperature is not in specification range (x >= -55, x <= 125), got: {internalTemperature}");
                OnInternalTemperatureChanged(new TemperatureEventArgs(new DegCelsius(double.NaN)));
                return;
            }

            OnInternalTemperatureChanged(new TemperatureEventArgs(internalTemperature));

            // Hysteresis: the warning turns On at or above Max and Off below Min. Between the two,
            // no warning event is raised, so the last state stays.
            if (internalTemperature >= _temperatureLimits?.Max)
            {
                OnTemperatureWarningChanged(new TemperatureWarningEventArgs(TemperatureWarning.On));
            }
            else if (internalTemperature < _temperatureLimits?.Min)
            {
                OnTemperatureWarningChanged(new TemperatureWarningEventArgs(TemperatureWarning.Off));
            }
        }

        private void ReadFaultRegisters()
        {
            var faultInformationRegister = (ushort) 772;

            var retVal = ReadInputRegisters(faultInformationRegister, 1, HandleReadException);
            if (retVal == null) return;

            // Only the first word of the fault state comes from the device. The other three parts
            // are always zero.
            var faultState = new FaultState(retVal[0], 0, 0, 0);

            OnFaultStateChanged(new FaultStateEventArgs(faultState));

            // Any non-zero fault word sets the component-specific error, and zero clears it, so
            // the flag follows the latest poll.
            if (retVal[0] != 0)
            {
                ErrorHandlerDelegates.SetError(ErrorHandler.Errors.ChargePointCore.FunctionUnspecificErrors.ComponentSpecificError);
            }
            else
            {
                ErrorHandlerDelegates.UnsetError(ErrorHandler.Errors.ChargePointCore.FunctionUnspecificErrors.ComponentSpecificError);
            }
        }

        private AmtronState? ParseAmtronState(int amtronState)
        {
            switch (amtronState)
            {
                case 0:
                    return AmtronState.Idle;
                case 1:
                    return AmtronState.StandbyAuthorize;
                case 2:
                    return AmtronState.StandbyConnect;
                case 3:
                    return AmtronState.Charging;
                case 4:
                    return AmtronState.Pause;
                case 5:
                    return AmtronState.Terminated;
                case 6:
                    return AmtronState.Error;
                default:
                    // Values outside 0 to 6 are logged at debug level only. The null result makes
                    // ReadChargePointStatus skip the whole cycle.
                    Logger.Debug($"Unknown or illegal Amtron-State: {amtronState}");
                    return null;
            }
        }

        private AmtronState? ReadAmtronState()
        {
            var amtronStateRegister = (ushort) 773;
            var ret = ReadInputRegisters(amtronStateRegister, 1, HandleReadException);
            // Null covers both a failed read and an unknown state value.
            return ret == null ? null : ParseAmtronState(ret[0]);
        }

        private bool AmtronStateToCarConnection(AmtronState state, out CarConnection carConnection)
        {
            switch (state)
            {
                case AmtronState.Idle:
                case AmtronState.Terminated:
                    carConnection = CarConnection.Disconnected;
                    return true;

                case AmtronState.StandbyAuthorize:
                case AmtronState.StandbyConnect:
                case AmtronState.Charging:
                case AmtronState.Pause:
                    carConnection = CarConnection.Connected;
                    return true;

                // Error is a known state, so this returns true, but the connection is Unknown and
                // no car-connection event is raised for it.
                case AmtronState.Error:
                    carConnection = CarConnection.Unknown;
                    return true;

                // Reached only for values outside the enum. The false result makes the caller flag
                // a parse Communication error.
                default:
                    carConnection = CarConnection.Unknown;
                    return false;
            }
        }

        private void ReadChargePointStatus()
        {
            var chargePointStateRegister = (ushort) 770;

            var ret = ReadInputRegisters(chargePointStateRegister, 1, HandleReadException);
            if (ret == null) return;
            // The raw register value is cast straight to ChargepointState without a range check.
            var chargePointState = (ChargepointState) ret[0];

            var amtronState = ReadAmtronState();
            // Both registers must read successfully. Otherwise no status, connection or charging
            // events are raised this cycle.
            if (amtronState == null) return;

            CarConnection carConnection;

            //xtra premium shows that car is connected in amtron state standby connect even it isn't connected
            //try to recognize this behavior
            if (amtronState == AmtronState.StandbyConnect && (chargePointState == ChargepointState.A1 || chargePointState == ChargepointState.A2))
            {
                carConnection = CarConnection.Disconnected;
            }
            else
            {
                // The parse result is reported to the error handler only on this path. The
                // overridden disconnect case above leaves the parse flag unchanged.
                if (AmtronStateToCarConnection((AmtronState) amtronState, out carConnection))
                {
                    ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Parse, 
                        ErrorHandler.Errors.FunctionSpecificErrors.NoError, chargePointStateRegister);
                }
                else
                {
                    ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Parse, 
                        ErrorHandler.Errors.FunctionSpecificErrors.Communication, chargePointStateRegister);
                }
            }

            //xtra premium does not send event when cable is disconnected, so do this yourself
            if (carConnection != CarConnection.Unknown)
            {
                // The connection event is raised on every poll, not just on changes. Subscribers
                // see Connected or Disconnected once per second.
                OnCarConnectionChanged(new CarConnectionEventArgs(carConnection));
            }
            // A disconnect re-allows a Started command and clears the phase detection for the next
            // session.
            if (carConnection == CarConnection.Disconnected) _alreadyStarted = false;
            if (carConnection.Equals(CarConnection.Disconnected))
                _phaseDetector.Reset();

            // Status values 8 up to and including 10 count as active charging.
            var chargingState = ChargePointMennekes_XtraPremium_ChargePointStateEvaluator.ParseChargePointStatus(chargePointState, (AmtronState)amtronState);
            var chargingActive = ((ushort)chargingState >= 8 && (ushort)chargingState < 11);

            //check scheduling state ,Switch operating state to started, maybe in pause
            if (chargingActive || amtronState == AmtronState.Terminated)
            {
                // Terminated also counts as started, so a Started command is refused until the car
                // disconnects or a manual start is required.
                _alreadyStarted = true;
            }

            //manual start required scenario, change the scheduling state to false
            if (chargingState == ChargePointStatus.ManualStartupRequired)
            {
                // Runs after the step above, so ManualStartupRequired always wins and clears the
                // flag.
                _alreadyStarted = false;
            }

            //Chargepoint Interrupted, and work dimming state is pause but work confirmation state is not pause,then switch work confirmation state to pause.
            if (Interruption == InterruptionState.Interrupted && (chargingActive))
            {
                Logger.Info("Resetting Pause state because interruption is active");
                // If the device is charging while this instance holds Interrupted, the
                // interruption is written again on each poll until charging stops.
                WriteInterruptionToChargepoint(Interruption);
            }

            // The interruption event reflects the switcher's state, not the Interruption property.
            OnInterruptionStateChanged(new InterruptionStateEventArgs(_switcher.Interrupted ? InterruptionState.Interrupted : InterruptionState.Continued));
            OnStatusChanged(new StatusEventArgs(chargingState));
            OnChargingStateChanged(new OperatingStateEventArgs(chargingActive ? OperatingState.Started : OperatingState.Stopped));
        }

        #endregion

        #region WriteParameters

        //Switch operating state to started. OperatingState.Started----->4 (this.amtronState == AmtronState.StandbyAuthorize)
        public override async Task SwitchOperationState(OperatingState state)
        {
            // Runs once on the scheduler thread, so the write cannot interleave with polling. The
            // device takes 4 for Started and 3 for Stopped in register 1025, the same register
            // that interruption writes use.
            await (_scheduler?.DoOnce(() =>
            {
                if (_autoStartChargingEnabled)
                {
                    Logger.Info("Abort switching operation state - auto start charging isn't disabled");
                    // The failure is recorded against register 1025 with
                    // OperationCurrentlyNotPossible, and nothing is written.
                    ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Write, ErrorHandler.Errors.FunctionSpecificErrors.OperationCurrentlyNotPossible, (ushort)1025);
                    return;
                }

                if (state == OperatingState.Started && _alreadyStarted)
                {
                    Logger.Info("Abort switching operation state - Started already sent");
                    ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Write, ErrorHandler.Errors.FunctionSpecificErrors.OperationCurrentlyNotPossible, (ushort)1025);
                    return;
                }

                Logger.Info("Switch operating state to: " + (state == OperatingState.Started ? "started" : "stopped"));
                if (WriteRegister((ushort)1025, (ushort)(state == OperatingState.Started ? 4 : 3)) == false)
                {
                    Logger.Error("Can't set operation state");
                }

                _alreadyStarted = true;
            }) ?? Task.CompletedTask);
        }

        public override async Task SwitchInterruptionState(InterruptionState state)
        {
            // The switcher decides when to call the callback. The callback returns true only when
            // the write succeeded, and only then updates Interruption.
            await _switcher.DoInterruption(state, (a) =>
            {
                bool interrupt = a == InterruptionState.Interrupted;
                Logger.Info("Setting chargepoint to " + (interrupt ? "interrupted" : "not interrupted"));
                if (WriteInterruptionToChargepoint(a))
                {
                    Interruption = a;
                    return true;
                }

                return false;
            });
        }

        public override async Task SwitchNumberOfPhases(SelectablePhases phases)
        {
            // Phase switching is left entirely to the switcher, which interrupts and resumes
            // charging through WriteInterruptionToChargepoint.
            await _switcher.DoSwitch(phases, WriteInterruptionToChargepoint);
        }

        private bool WriteInterruptionToChargepoint(InterruptionState interruptionState)
        {
            // Interrupted writes 1 to register 1025 and any other state writes 2.
            var writeValue = (ushort)(interruptionState == InterruptionState.Interrupted ? 1 : 2);
            if (WriteRegister((ushort)1025, writeValue) == false)
            {
                Logger.Error("Can't set interruption state");
                return false;
            }
            return true;
        }

        public override async Task SetChargingCurrentSetpoint(CurrentValue setpoint)
        {
            await (_scheduler?.DoOnce(() =>
            {
                // Only 0 A or 6 to 32 A are accepted. For example, 5 A is rejected, while 0 A and
                // 16 A are written. NaN is also rejected.
                if (setpoint.IsNaN || setpoint.AsAmpere < 0 || setpoint.AsAmpere > 32 || (setpoint.AsAmpere < 6 && setpoint.AsAmpere > 0))
                {
                    Logger.Error("ChargingCurrent out of range (<0 or >32 or (<6 and >0)): " + setpoint.ToAmpereString());
                    ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Write, 
                        ErrorHandler.Errors.FunctionSpecificErrors.ValueOutOfRange, REGISTER_CHARGING_CURRENT);
                    return;
                }

                Logger.Info("Set new ChargingCurrent to " + (setpoint.ToAmpereString()));
                WriteChargingCurrentSetpoint(setpoint);
            }) ?? Task.CompletedTask);
        }

        private void WriteChargingCurrentSetpoint(CurrentValue setpoint)
        {
            // The rounded ampere value is written as a single word. It has no range check of its
            // own, so callers must pass limits-compliant values.
            if (WriteRegister(REGISTER_CHARGING_CURRENT, (ushort)setpoint.AsRoundedAmpere) == false)
            {
                Logger.Error("Can't set ChargingCurrent");
            }
        }

        #endregion

        #region Dispose

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // An injected scheduler is left running for its owner.
                if (_schedulerOwner)
                {
                    _scheduler?.Dispose();
                }
                // Unsubscribed before the master is released, so late counter changes no longer
                // reach subscribers of this instance.
                _energyCounter.EnergyValueChanged -= OnEnergyConsumptionTotalChanged;
                modbusMaster?.Dispose();
                modbusMaster = null;
            }

            base.Dispose(disposing);
        }

        #endregion

        #region Events

        public override event EventHandler<FaultStateEventArgs> FaultStateChanged;
        public override event EventHandler<StatusEventArgs> StatusChanged;
        public override event EventHandler<CarConnectionEventArgs> CarConnectionChanged;
        public override event EventHandler<OperatingStateEventArgs> ChargingStateChanged;
        public override event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged;
        public override event EventHandler<CurrentEventArgs> ChargingCurrentSetpointChanged;
        public override event EventHandler<SerialNumberEventArgs> SerialNumberChanged;
        public override event EventHandler<TemperatureEventArgs> InternalTemperatureChanged;
        public override event EventHandler<TemperatureWarningEventArgs> TemperatureWarningChanged;
        public override event EventHandler<NumberOfSelectablePhasesEventArgs> NumberOfPhasesChanged
        {
            // Subscriptions go straight to the switcher, which raises this event itself.
            add => _switcher.NumberOfPhasesChanged += value;
            remove => _switcher.NumberOfPhasesChanged -= value;
        }
        public override event EventHandler<ContactorEventArgs> SwitchContactorSignal
        {
            add => _switcher.SwitchContactorSignal += value;
            remove => _switcher.SwitchContactorSignal -= value;
        }

        public void SetEnergyConsumptionTotal(EnergyValue value)
        {
            // Sets the counter's Value directly. Polled readings arrive through SetEnergy in
            // ReadChargedEnergyCurrent on the same counter.
            _energyCounter.Value = value;
        }

        #endregion

        // IElectricMeter
        #region IElectricMeter

        public event EventHandler<ElectricMeterErrorEventArgs> ElectricMeterErrorChanged
        {
            // Subscribing or unsubscribing throws, so callers must not attach to these meter error
            // events.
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

        public event EventHandler<CurrentEventArgs> ChargingCurrentSumChanged;
        public event EventHandler<CurrentEventArgs> ChargingCurrentHighestPhaseValueChanged;
        public event EventHandler<CurrentEventArgs> ChargingCurrentL1Changed;
        public event EventHandler<CurrentEventArgs> ChargingCurrentL2Changed;
        public event EventHandler<CurrentEventArgs> ChargingCurrentL3Changed;
        public event EventHandler<PowerEventArgs> ChargingPowerSumChanged;
        public event EventHandler<PowerEventArgs> ChargingPowerL1Changed
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }
        public event EventHandler<PowerEventArgs> ChargingPowerL2Changed
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }
        public event EventHandler<PowerEventArgs> ChargingPowerL3Changed 
        {
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }
        public event EventHandler<EnergyEventArgs> EnergyConsumptionTotalChanged;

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

        private void OnChargingCurrentSetpointChanged(CurrentEventArgs e)
        {
            ChargingCurrentSetpointChanged?.Invoke(this, e);
        }

        private void OnChargingCurrentSumChanged(CurrentEventArgs e)
        {
            ChargingCurrentSumChanged?.Invoke(this, e);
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

        private void OnChargingCurrentHighestPhaseValueChanged(CurrentEventArgs e)
        {
            ChargingCurrentHighestPhaseValueChanged?.Invoke(this, e);
        }

        private void OnChargingPowerSumChanged(PowerEventArgs e)
        {
            ChargingPowerSumChanged?.Invoke(this, e);
        }

        private void OnEnergyConsumptionTotalChanged(object sender, EnergyEventArgs e)
        {
            EnergyConsumptionTotalChanged?.Invoke(this, e);
        }

        private void OnSerialNumberChanged(SerialNumberEventArgs e)
        {
            SerialNumberChanged?.Invoke(this, e);
        }

        private void OnInternalTemperatureChanged(TemperatureEventArgs e)
        {
            InternalTemperatureChanged?.Invoke(this, e);
        }

        private void OnTemperatureWarningChanged(TemperatureWarningEventArgs e)
        {
            TemperatureWarningChanged?.Invoke(this, e);
        }

        #endregion

        #region Enums and Structs

        /// <summary>
        /// Numeric values match register 770 one to one, because ReadChargePointStatus casts the
        /// raw word.
        /// </summary>
        public enum ChargepointState
        {
            Il = 0,
            A1 = 1,
            A2 = 2,
            B1 = 3,
            B2 = 4,
            C1 = 5,
            C2 = 6,
            D1 = 7,
            D2 = 8,
        }

        /// <summary>
        /// The raw register 773 values are mapped explicitly in ParseAmtronState, so the order here
        /// does not decide parsing.
        /// </summary>
        public enum AmtronState
        {
            Idle,
            StandbyAuthorize,
            StandbyConnect,
            Charging,
            Pause,
            Terminated,
            Error
        }

        #endregion
    }
}

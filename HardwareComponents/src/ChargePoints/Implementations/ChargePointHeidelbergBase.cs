/*
 * Drives a Modbus charge point that also acts as an electric meter. An identification check reads
 * version and hardware registers before the device is used. Polling jobs are added to a shared
 * scheduler: they read status, phase currents, power, energy, temperature and the current
 * setpoint, and raise the matching events. Setpoint writes and interruption changes go through a
 * zero-current manager, which is handed the register reader and writer of this class as callbacks.
 * Phase switching and interruption go through an external phase switcher, which calls back into
 * that same manager. Read and write failures are turned into either connection errors or
 * per-register communication errors.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ErrorHandler;
using ErrorHandler.Errors;
using ErrorHandler.Errors.ChargePointCore;
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Events.ElectricMeters;
using HardwareComponents.Exceptions;
using HardwareComponents.Extensions;
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponents.Interfaces.ElectricMeters;
using HardwareComponentsShared.Events;
using HardwareComponentsShared.Exceptions;
using log4net;
using Timers;
using Schedulers;
using UnitValues;

namespace HardwareComponents.ChargePoints.Implementations
{
    /// <summary>
    /// Abstract base for the charge point that also implements IElectricMeter. It only publishes
    /// current, power and energy readings; it does not support subscribing to the meter's error
    /// events.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Sonar", "S110", Justification = "Inheritance tree of exceptions should not be too deep. Change nonetheless requires reimplementation of error handling")]
    public abstract class ChargePointHeidelbergBase : ChargePointCore, IElectricMeter
    {
        /// <summary>
        /// Reported on every phase when the summed phase current is exactly zero, so no power ratio
        /// needs to be computed.
        /// </summary>
        private static readonly PowerValue PowerZero = new Watt(0);
        /// <summary>
        /// Returned by ParseCurrentValue for register values above its accepted range, so a bad
        /// phase reading becomes NaN instead of a number.
        /// </summary>
        private static readonly CurrentValue CurrentInvalid = CurrentValue.CurrentNaN;
        /// <summary>
        /// Lower bound for non-zero setpoints in SetChargingCurrentSetpoint. Zero is allowed
        /// separately, so for example 5 A is rejected but 0 A is accepted.
        /// </summary>
        private static readonly CurrentValue CurrentSetpointRangeMin = new Ampere(6.0);
        /// <summary>
        /// Upper bound for setpoints in SetChargingCurrentSetpoint. For example 16 A is accepted
        /// and 16.5 A is rejected.
        /// </summary>
        private static readonly CurrentValue CurrentSetpointRangeMax = new Ampere(16.0);

        /// <summary>
        /// Thresholds used by ReadInternalTemperature to switch the temperature warning on and off.
        /// </summary>
        private readonly TemperatureWarningLimits _temperatureLimits;
        /// <summary>
        /// Owns the stored setpoint and its zero-current handling. This class only supplies the
        /// reader and writer callbacks and forwards the manager's setpoint-changed event.
        /// </summary>
        private readonly IChargingCurrentSetpointZeroCurrentManager _setpointZeroCurrentManager;

        private readonly IScheduler _scheduler;
        /// <summary>
        /// True only when the constructor created the scheduler itself. Dispose uses this so that a
        /// scheduler passed in by the caller is never disposed here.
        /// </summary>
        private readonly bool _schedulerOwner;
        private readonly IExternalPhaseSwitcher _switcher;

        /// <summary>
        /// Input register checked during identification. Its value must be at least 0x108,
        /// otherwise the device is rejected.
        /// </summary>
        private const ushort MODBUS_INPUT_REGISTER_LAYOUT_VERSION = 4;
        private const ushort MODBUS_INPUT_REGISTER_HARDWARE_VARIANT = 200;
        private const ushort MODBUS_INPUT_REGISTER_APP_SOFTWARE_SVN_REV = 203;
        /// <summary>
        /// Holding register for the setpoint in units of 100 mA. It is used by the setpoint read,
        /// the initialization read, the write, and the out-of-range error report.
        /// </summary>
        private const ushort MODBUS_HOLDING_REGISTER_CURRENTMAX = 261;

        /// <summary>
        /// All collaborators are optional. Missing ones are created from the parameters, and the
        /// phase switcher is built on the same scheduler that runs the polling jobs.
        /// </summary>
        protected ChargePointHeidelbergBase(ChargePointParameters p, IScheduler scheduler = null, ITimer connectingTimer = null, IChargingCurrentSetpointZeroCurrentManager setpointZeroCurrentManager = null, IExternalPhaseSwitcher phaseSwitcher = null)
            : base(p, connectingTimer)
        {
            _temperatureLimits = p.TempLimits;
            // A missing scheduler is created from the slot, and this instance then takes ownership
            // of it.
            _scheduler = scheduler ?? new Scheduler(p.Slot.Slot);
            _schedulerOwner = scheduler == null;
            _setpointZeroCurrentManager = setpointZeroCurrentManager ?? new ChargingCurrentSetpointZeroCurrentManager(p.Slot, p.CurrentLimits);
            // Paired with the unsubscribe in Dispose, so the manager does not keep this instance
            // reachable after disposal.
            _setpointZeroCurrentManager.ChargingCurrentSetpointChanged += OnChargingCurrentSetpointChanged;
            _switcher = phaseSwitcher ?? ExternalPhaseSwitcherCreator.Create(p, _scheduler);

        }

        /// <summary>
        /// Throws ComponentNotReachableException when the first read fails with a connection-type
        /// exception. Throws ComponentNotIdentifiableException when any register is missing, reads
        /// 0xFFFF, or reports a layout version below 0x108. On success it only logs the hardware
        /// variant and software revision.
        /// </summary>
        public override void CheckComponentAvailability()
        {
            //Sonar and Xamarin handling:
            // ReSharper disable once RedundantJumpStatement
#pragma warning disable S1769
            using (modbusMaster.WithRetries(1))
            {
                // Check that the charge point is reachable
                ushort[] layoutVersion = ReadInputRegisters(MODBUS_INPUT_REGISTER_LAYOUT_VERSION, 1, (register, ex) =>
                {
                    // This callback runs inside the catch block of ReadInputRegisters, so the
                    // exception it throws leaves CheckComponentAvailability directly. Every other
                    // failure returns null and is reported below as not identifiable.
                    switch (ex)
                    {
                        case InvalidOperationException _:
                        case TimeoutException _:
                        // An IOException whose message mentions an unexpected byte count means
                        // some response did arrive, so it is not treated as unreachable.
                        case IOException _ when !ex.Message.Contains("Unexpected byte count"):
                            throw new ComponentNotReachableException("Charge point not reachable");
                        default:
                            DebugLogReadException(register, ex);
                            // we got some response -> continue
                            break;
                    }
                });
                // Reached when the read failed without a connection-type exception, for example a
                // wrong response length or a device error reply.
                if (layoutVersion == null)
                {
                    throw new ComponentNotIdentifiableException("Charge point not identifiable");
                }

                // The version is compared as a number. For example 0x0107 is rejected and 0x0108
                // passes.
                if (layoutVersion[0] < 0x108)
                {
                    var msg = $"Charge point not supported. Version >=0x{(ushort)0x108:X4} required. Found 0x{layoutVersion[0]:X4}";
                    Logger.Error(msg);
                    throw new ComponentNotIdentifiableException(msg);
                }
            }

            /* due to retries of charge point hw, we want to iterate through some register reads here */

            // ========== HARDWARE VARIANT REGISTER QUERY ==========
            ushort[] hardwareVariant = ReadInputRegisters(MODBUS_INPUT_REGISTER_HARDWARE_VARIANT, 1, DebugLogReadException);
            // These reads pass DebugLogReadException instead of HandleReadException, so a failure
            // here raises no connection error. The only result is the identification exception.
            if (hardwareVariant == null || hardwareVariant[0] == 0xFFFF)
            {
                var msg = "Cannot obtain hardware variant";
                Logger.Error(msg);
                throw new ComponentNotIdentifiableException(msg);
            }
            // Turns each register word into a space-prefixed four-digit hex string. For example
            // the value 10 is logged as " 000A".
            Logger.Info($"Hardware variant:{hardwareVariant.ToArray().Aggregate("", (current, elem) => current + $" {elem:X4}")}");


            // ========== APPLICATION SOFTWARE VERSION REGISTER QUERY ==========
            ushort[] appSvnRev = ReadInputRegisters(MODBUS_INPUT_REGISTER_APP_SOFTWARE_SVN_REV, 1, DebugLogReadException);
            if (appSvnRev == null || appSvnRev[0] == 0xFFFF)
            {
                var msg = "Cannot obtain App software SVN rev";
                Logger.Error(msg);
                throw new ComponentNotIdentifiableException(msg);
            }
            // Same formatting as the hardware variant log line.
            Logger.Info($"App software SVN rev:{appSvnRev.ToArray().Aggregate("", (current, elem) => current + $" {elem:X4}")}");
#pragma warning restore S1769
        }

        /// <summary>
        /// The setpoint read is always scheduled. Every other job is added only if a handler for
        /// one of its events is already attached when this runs, so handlers subscribed later do
        /// not start that polling.
        /// </summary>
        protected override void SetupPolling()
        {
            // Runs every 5 s whatever the subscribers. The zero-current manager depends on this
            // periodic read to compare the device register with its own setpoint.
            _scheduler.Add(ReadChargingCurrentSetpoint, TimeSpan.FromSeconds(5));
            if (StatusChanged != null || CarConnectionChanged != null)
            {
                _scheduler.Add(ReadChargePointStatus, TimeSpan.FromSeconds(1));
            }
            if (ChargingCurrentSumChanged != null
                || ChargingCurrentHighestPhaseValueChanged != null
                || ChargingCurrentL1Changed != null
                || ChargingCurrentL2Changed != null
                || ChargingCurrentL3Changed != null
                || ChargingPowerL1Changed != null
                || ChargingPowerL2Changed != null
                || ChargingPowerL3Changed != null
                || ChargingPowerSumChanged != null)
            {
                // One job reads all three phase currents and the total power, then derives the
                // sums and the per-phase power from them.
                _scheduler.Add(ReadCurrentRegisters, TimeSpan.FromSeconds(5));
            }
            if (EnergyConsumptionTotalChanged != null)
            {
                _scheduler.Add(ReadEnergyConsumptionTotal, TimeSpan.FromSeconds(5));
            }
            if (InternalTemperatureChanged != null || TemperatureWarningChanged != null)
            {
                _scheduler.Add(ReadInternalTemperature, TimeSpan.FromSeconds(5));

            }
        }

        /// <summary>
        /// Starts the scheduler first and then blocks until the phase switcher has recovered any
        /// interrupted switch and initialized switching. Both steps receive the same callback,
        /// which passes the requested interruption state to the zero-current manager together with
        /// this class's initializer and register writer.
        /// </summary>
        public override void StartPolling()
        {
            Logger.Debug("Start polling");
            _scheduler.Start();

            _switcher.RecoverPhaseSwitch(state => _setpointZeroCurrentManager.SwitchInterruptionState(state, InitializeChargingCurrentSetpoint, WriteChargingCurrentSetpointToRegister)).GetAwaiter().GetResult();
            _switcher.InitializePhaseSwitching(state => _setpointZeroCurrentManager.SwitchInterruptionState(state, InitializeChargingCurrentSetpoint, WriteChargingCurrentSetpointToRegister)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Stops scheduled polling and aborts any phase switch in progress. It does not dispose
        /// anything, so StartPolling can be called again.
        /// </summary>
        public override void StopPolling()
        {
            Logger.Debug("Stop polling");

            _scheduler?.Stop();

            _switcher.AbortPhaseSwitch();
        }

        /// <summary>
        /// Disposes the scheduler only when it was created here. It then detaches from the manager
        /// and drops the Modbus master before the base class disposes.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_schedulerOwner)
                {
                    _scheduler?.Dispose();
                }

                _setpointZeroCurrentManager.ChargingCurrentSetpointChanged -= OnChargingCurrentSetpointChanged;
                modbusMaster = null;
            }

            base.Dispose(disposing);
        }

        #region Read Operations

        /// <summary>
        /// Sorts a failed polling read into one of two cases. Timeouts, invalid operations and IO
        /// errors without an unexpected byte count are logged and reported through
        /// ConnectionErrorOccurred. Any other exception sets a communication error on the register
        /// that failed.
        /// </summary>
        private void HandleReadException(ushort register, Exception ex)
        {
            switch (ex)
            {
                case InvalidOperationException _:
                    Logger.Error($"Invalid operation reading register {register}");
                    ConnectionErrorOccurred();
                    return;
                case TimeoutException _:
                    Logger.Error($"Timeout reading register {register}");
                    ConnectionErrorOccurred();
                    return;
                case IOException _ when !ex.Message.Contains("Unexpected byte count"):
                    Logger.Error($"IO exception reading register {register}");
                    ConnectionErrorOccurred();
                    return;
            }

            Logger.Error($"Can't read register {register}: {ex.Message}");
            ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Read, FunctionSpecificErrors.Communication, register);
        }

        /// <summary>
        /// Returns the registers, or null on any failure. A response of the wrong length is thrown
        /// inside the try block, so the callback receives it like any other exception. A successful
        /// read clears the error recorded for that register. The callback may be null, and then
        /// failures are silent.
        /// </summary>
        private ushort[] ReadInputRegisters(ushort register, ushort len, OnReadException onReadExceptionCallback)
        {
            try
            {
                ushort[] val = modbusMaster.ReadInputRegisters((byte)ClientId, register, len);
                if (val == null || val.Length != len)
                {
                    throw new InvalidResponseLengthException(len, (uint?)val?.Length);
                }
                ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Read, FunctionSpecificErrors.NoError, register);
                return val;
            }
            catch (Exception ex)
            {
                onReadExceptionCallback?.Invoke(register, ex);
                return null;
            }
        }
        /// <summary>
        /// Same contract as ReadInputRegisters, but it reads holding registers; it is used here for
        /// the setpoint register.
        /// </summary>
        private ushort[] ReadHoldingRegisters(ushort register, ushort len, OnReadException onReadExceptionCallback)
        {
            try
            {
                ushort[] val = modbusMaster.ReadHoldingRegisters((byte)ClientId, register, len);
                if (val == null || val.Length != len)
                {
                    throw new InvalidResponseLengthException(len, (uint?)val?.Length);
                }
                ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Read, FunctionSpecificErrors.NoError, register);
                return val;
            }
            catch (Exception ex)
            {
                onReadExceptionCallback?.Invoke(register, ex);
                return null;
            }
        }
        #endregion

        #region Write Operations

        /// <summary>
        /// Returns false without any Modbus traffic while disconnected. Connection-type failures go
        /// to ConnectionErrorOccurred. Other failures set a write communication error on the
        /// register. Only a completed write clears the write error and returns true.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Sonar", "S1871", Justification = "Differently handled exception types")]
        private bool WriteRegister(ushort register, ushort value)
        {
            if (!Connected)
            {
                Logger.Error($"Ignoring write to register {register}, because we are not connected.");
                return false;
            }

            try
            {
                modbusMaster.WriteSingleRegister((byte)ClientId, register, value);
            }
            catch (TimeoutException)
            {
                Logger.Error($"Timeout writing register {register}");
                ConnectionErrorOccurred();
                return false;
            }
            catch (InvalidOperationException)
            {
                Logger.Error($"Timeout writing register {register}");
                ConnectionErrorOccurred();
                return false;
            }
            catch (IOException e) when (!e.Message.Contains("Unexpected byte count"))
            {
                Logger.Error($"Timeout writing register {register}");
                ConnectionErrorOccurred();
                return false;
            }
            catch (Exception e)
            {
                Logger.Error($"Can't write register {register}: {e}");
                ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Write, FunctionSpecificErrors.Communication, register);
                return false;
            }

            ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Write, FunctionSpecificErrors.NoError, register);
            return true;
        }

        #endregion

        /// <summary>
        /// Maps the status register to a status. 4 and 6 mean interrupted, 2 and 3 available, 5
        /// plugged in, 7 charging, 8 charging with ventilation, and 9 to B error. Any other value
        /// is logged and mapped to Illegal.
        /// </summary>
        private ChargePointStatus ParseChargePointStatus(ushort state)
        {
            switch (state)
            {
                case 0x0004:
                case 0x0006: return ChargePointStatus.Interrupted;
                case 0x0002:
                case 0x0003: return ChargePointStatus.Available;
                case 0x0005: return ChargePointStatus.PluggedIn;
                case 0x0007: return ChargePointStatus.Charging;
                case 0x0008: return ChargePointStatus.ChargingAndVentilation;
                case 0x0009:
                case 0x000A:
                case 0x000B:
                    return ChargePointStatus.Error;
                default:
                    Logger.Error("Invalid state: " + state.ToHexString());
                    return ChargePointStatus.Illegal;
            }
        }

        /// <summary>
        /// Uses the same status register as ParseChargePointStatus. 2 and 3 mean disconnected and 4
        /// to 8 mean connected. The error codes 9 to B return true with Unknown. Only values
        /// outside 2 to B return false.
        /// </summary>
        private static bool ParseCarConnection(ushort regValue, out CarConnection carConnection)
        {
            switch (regValue)
            {
                case 0x0002:
                case 0x0003: carConnection = CarConnection.Disconnected; return true;
                case 0x0004:
                case 0x0005:
                case 0x0006:
                case 0x0007:
                case 0x0008: carConnection = CarConnection.Connected; return true;
                case 0x0009:
                case 0x000A:
                case 0x000B: carConnection = CarConnection.Unknown; return true;
                default: carConnection = CarConnection.Unknown; return false;
            }
        }

        #region Modbus Reads

        /// <summary>
        /// The status register feeds four outputs in order: the interruption state, the charge
        /// point status, the charging state or error flag, and the car connection.
        /// </summary>
        private void ReadChargePointStatus()
        {
            ushort[] regValue = ReadInputRegisters(5, 1, HandleReadException);
            if (regValue == null)
            {
                return;
            }

            // The interruption state comes from the phase switcher, not from the register, and it
            // is published on every successful status read.
            OnInterruptionStateChanged(new InterruptionStateEventArgs(_switcher.Interrupted ? InterruptionState.Interrupted : InterruptionState.Continued));

            ChargePointStatus status = ParseChargePointStatus(regValue[0]);
            OnStatusChanged(new StatusEventArgs(status));

            // A device error status sets the component error. Any other status clears it and
            // publishes whether charging is running.
            if (status == ChargePointStatus.Error)
            {
                ErrorHandlerDelegates.SetError(FunctionUnspecificErrors.ComponentSpecificError);
            }
            else
            {
                // Relies on the enum order: only values from Charging up to, but not including,
                // Interrupted count as charging.
                var charging = status >= ChargePointStatus.Charging && status < ChargePointStatus.Interrupted;
                OnChargingStateChanged(new OperatingStateEventArgs(charging ? OperatingState.Started : OperatingState.Stopped));

                ErrorHandlerDelegates.UnsetError(FunctionUnspecificErrors.ComponentSpecificError);
            }

            // The first result overrides the NoError that ReadInputRegisters already recorded for
            // this register. An unknown code therefore ends up as a communication error, while the
            // error codes 9 to B leave the read marked as valid.
            if (ParseCarConnection(regValue[0], out CarConnection carConnection))
            {
                ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Read, FunctionSpecificErrors.NoError, 5);
                // Unknown is never published, so subscribers keep the last known connection state
                // during device errors.
                if (carConnection != CarConnection.Unknown)
                {
                    OnCarConnectionChanged(new CarConnectionEventArgs(carConnection));
                }
            }
            else
            {
                ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Read, FunctionSpecificErrors.Communication, 5);
            }
        }

        /// <summary>
        /// Each register step is 100 mA and values up to 350, that is 35 A, are accepted. For
        /// example 160 becomes 16 A and 351 becomes NaN.
        /// </summary>
        private CurrentValue ParseCurrentValue(ushort regValue)
        {
            if (regValue <= 350)
            {
                return new MilliAmpere(regValue * 100);
            }

            Logger.Debug($"Invalid register value: {regValue}");
            return CurrentInvalid;
        }

        
        /// <summary>
        /// Currents are published even when the separate power read fails. In that case the
        /// per-phase power and total power events are skipped, except that zero power is still
        /// published when the summed current is zero.
        /// </summary>
        private void ReadCurrentRegisters()
        {
            // Reads three consecutive input registers, one per phase, in the order L1, L2, L3.
            ushort[] regValues = ReadInputRegisters(6, 3, HandleReadException);

            if (regValues == null || regValues.Length != 3)
            {
                Logger.Debug($"Unexpected response when reading current registers: {regValues?.Length}");
                return;
            }

            CurrentValue[] currentValues = Array.ConvertAll(regValues, ParseCurrentValue);

            CurrentValue current1 = currentValues[0];
            CurrentValue current2 = currentValues[1];
            CurrentValue current3 = currentValues[2];

            // Takes the highest of the three converted phase values and publishes it as the
            // highest-phase current.
            CurrentValue currentHighestPhase = currentValues.Max();

            PowerValue chargingPower = null;
            // Total active power is read in whole watts from its own register, so a failure here
            // does not discard the current values already read.
            ushort[] u16PowerLs = ReadInputRegisters(14, 1, HandleReadException);
            if (u16PowerLs != null)
            {
                chargingPower = new Watt(u16PowerLs[0]);
            }

            OnChargingCurrentHighestPhaseValueChanged(new CurrentEventArgs(currentHighestPhase));

            OnChargingCurrentL1Changed(new CurrentEventArgs(current1));
            OnChargingCurrentL2Changed(new CurrentEventArgs(current2));
            OnChargingCurrentL3Changed(new CurrentEventArgs(current3));

            // Adds the three phase currents starting from zero.
            CurrentValue sumOfCharging = currentValues.Aggregate(CurrentValue.CurrentZero, (current, currentValue) => current + currentValue);
            OnChargingCurrentSumChanged(new CurrentEventArgs(sumOfCharging));

            // Set active power for each phase
            if (Equals(sumOfCharging, CurrentValue.CurrentZero))
            {
                // if there is no charging current, there is no charging power either. The below logic would cause power values > 0 -> this is just an optimisation
                OnChargingPowerL1Changed(new PowerEventArgs(PowerZero));
                OnChargingPowerL2Changed(new PowerEventArgs(PowerZero));
                OnChargingPowerL3Changed(new PowerEventArgs(PowerZero));
            }
            else
            {
                // each phase
                if (current1 != null && chargingPower != null && sumOfCharging != null)
                {
                    // The total power is split in proportion to each phase's share of the summed
                    // current. For example with 10 A, 10 A and 0 A and 4600 W, L1 and L2 get 2300
                    // W each and L3 gets 0 W.
                    double currentRatioL1 = current1 / sumOfCharging;
                    double powerValueL1 = chargingPower.AsWatt * currentRatioL1;
                    OnChargingPowerL1Changed(new PowerEventArgs(new Watt(powerValueL1)));
                }
                if (current2 != null && chargingPower != null && sumOfCharging != null)
                {
                    double currentRatioL2 = current2 / sumOfCharging;
                    double powerValueL2 = chargingPower.AsWatt * currentRatioL2;
                    OnChargingPowerL2Changed(new PowerEventArgs(new Watt(powerValueL2)));
                }
                if (current3 != null && chargingPower != null && sumOfCharging != null)
                {
                    double currentRatioL3 = current3 / sumOfCharging;
                    double powerValueL3 = chargingPower.AsWatt * currentRatioL3;
                    OnChargingPowerL3Changed(new PowerEventArgs(new Watt(powerValueL3)));
                }
            }

            // Set total active power
            if (chargingPower != null)
            {
                OnChargingPowerSumChanged(new PowerEventArgs(chargingPower));
            }
        }

        private void ReadEnergyConsumptionTotal()
        {
            // Reads two registers with the high word first. For example [0x0001, 0x0002] gives
            // 65536 + 2 = 65538 Wh.
            ushort[] u16EnergyMeterLs = ReadInputRegisters(17, 2, HandleReadException);
            if (u16EnergyMeterLs == null)
            {
                return;
            }

            OnEnergyConsumptionTotalChanged(new EnergyEventArgs(new WattHour((uint)(u16EnergyMeterLs[0] << 16 | u16EnergyMeterLs[1]))));
        }

        /// <summary>
        /// The manager receives a reader that returns null on a failed read and the register
        /// writer, and decides itself whether the device value must be rewritten.
        /// </summary>
        private void ReadChargingCurrentSetpoint()
        {
            _setpointZeroCurrentManager.ReadChargingCurrentSetpoint(() =>
            {
                ushort[] regValue = ReadHoldingRegisters(MODBUS_HOLDING_REGISTER_CURRENTMAX, 1, HandleReadException);
                // Converts the raw register value at 100 mA per step, so 160 reads as 16 A.
                return regValue == null
                    ? null
                    : new MilliAmpere(regValue[0] * 100);
            }, WriteChargingCurrentSetpointToRegister);
        }

        /// <summary>
        /// The register is read as a signed value in tenths of a degree. For example 235 becomes
        /// 23.5 °C, and 0xFF9C, which is -100 as a short, becomes -10.0 °C.
        /// </summary>
        private void ReadInternalTemperature()
        {
            ushort[] regValue = ReadInputRegisters(9, 1, HandleReadException);
            if (regValue == null)
            {
                return;
            }

            TemperatureValue temperature;
            try
            {
                temperature = new DegCelsius((short)regValue[0] / (double)10);
            }
            catch (Exception e)
            {
                Logger.Error("Error while converting temperature value. ex: " + e.Message);
                return;
            }

            // Values outside ±200 °C are published as NaN and never reach the warning check.
            if (temperature.AsDegCelsius < -200 || temperature.AsDegCelsius > 200)
            {
                //internal temp is not specified to exceed -55 and +125 °C.
                Logger.Error($"Internal Temperature is not in specification range (x >= -55, x <= 125), got: {temperature}");
                //set internal temperature to not using
                OnInternalTemperatureChanged(new TemperatureEventArgs(new DegCelsius(double.NaN)));
                return;
            }

            OnInternalTemperatureChanged(new TemperatureEventArgs(temperature));

            // The warning turns on at or above Max and off below Min. Between the two limits no
            // event is raised, so the last warning state stays in force.
            if (temperature >= _temperatureLimits?.Max)
            {
                //this means temperature is >= than upperoperativetemperaturelimit 
                OnTemperatureWarningChanged(new TemperatureWarningEventArgs(TemperatureWarning.On));
            }
            else if (temperature < _temperatureLimits?.Min)
            {
                //this means temperature is < than loweroperativetemperaturelimit 
                OnTemperatureWarningChanged(new TemperatureWarningEventArgs(TemperatureWarning.Off));
            }
            //else: inside working zone. No changing necessary.
        }

        /// <summary>
        /// Passed to the zero-current manager as the source of the setpoint to restore. It reads
        /// the setpoint register and pushes the value into LoadCurrentLimits before returning it.
        /// It returns null when the read fails.
        /// </summary>
        private CurrentValue InitializeChargingCurrentSetpoint()
        {
            ushort[] regValue = ReadHoldingRegisters(MODBUS_HOLDING_REGISTER_CURRENTMAX, 1, HandleReadException);
            if (regValue == null)
            {
                return null;
            }

            CurrentValue current = new MilliAmpere(regValue[0] * 100);
            
            // The log line is written only when PushIntoLimits returns true.
            if (LoadCurrentLimits.PushIntoLimits(ref current))
            {
                Logger.Info($"Limiting CurrentSetpoint to ETS ChargeCurrent limit {current}.");
            }

            return current;
        }

        #endregion

        /// <summary>
        /// The phase switcher drives the interruption and calls back with the state to apply, which
        /// the zero-current manager carries out using the initializer and writer of this class.
        /// </summary>
        public override async Task SwitchInterruptionState(InterruptionState state)
        {
            await _switcher.DoInterruption(state, (a) => _setpointZeroCurrentManager.SwitchInterruptionState(a, InitializeChargingCurrentSetpoint, WriteChargingCurrentSetpointToRegister));
        }

        #region Modbus Writes

        /// <summary>
        /// Converts the value to 100 mA steps before writing. For example 16 A, which is 16000 mA,
        /// is written as 160.
        /// </summary>
        private bool WriteChargingCurrentSetpointToRegister(CurrentValue val)
        {
            ushort newChargingCurrentSetpoint = Convert.ToUInt16(val.AsMilliAmpere / 100);
            return WriteRegister(MODBUS_HOLDING_REGISTER_CURRENTMAX, newChargingCurrentSetpoint);
        }

        #endregion

        /// <summary>
        /// Sets the charging current
        /// A charging current of 0 A will stop charging by switching to slot off
        /// </summary>
        /// <param name="setpoint">CurrentValue</param>
        public override async Task SetChargingCurrentSetpoint(CurrentValue setpoint)
        {
            // The check and the write run as a one-off job on the same scheduler as the polling
            // reads. If there is no scheduler, the task completes without doing anything.
            await (_scheduler?.DoOnce(() =>
            {
                // Rejects NaN, any non-zero value below the minimum, and anything above the
                // maximum. A rejected value sets ValueOutOfRange on the setpoint register and is
                // never passed to the manager.
                if (setpoint.IsNaN || (!setpoint.IsZero && setpoint < CurrentSetpointRangeMin) || setpoint > CurrentSetpointRangeMax)
                {
                    Logger.Error($"ChargingCurrent out of range (<{CurrentSetpointRangeMin.ToAmpereString()} or >{CurrentSetpointRangeMax.ToAmpereString()}): {setpoint.ToAmpereString()}");
                    ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Write, FunctionSpecificErrors.ValueOutOfRange, MODBUS_HOLDING_REGISTER_CURRENTMAX);
                    return;
                }

                // Zero is passed on like any other accepted value, and the manager decides how it
                // is applied.
                _setpointZeroCurrentManager.SetChargingCurrentSetpoint(setpoint, WriteChargingCurrentSetpointToRegister);
            }) ?? Task.CompletedTask);
        }

        #region Implementation of IChargePoint

        /// <summary>
        /// These events are raised only by the private dispatchers below. Subscriptions to status
        /// and car connection also decide whether SetupPolling schedules the status read.
        /// </summary>
        public override event EventHandler<StatusEventArgs> StatusChanged;
        public override event EventHandler<CarConnectionEventArgs> CarConnectionChanged;
        public override event EventHandler<OperatingStateEventArgs> ChargingStateChanged;
        public override event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged;
        public override event EventHandler<CurrentEventArgs> ChargingCurrentSetpointChanged;
        public override event EventHandler<TemperatureEventArgs> InternalTemperatureChanged;
        public override event EventHandler<TemperatureWarningEventArgs> TemperatureWarningChanged;

        #endregion

        #region Extensions of IChargePoint

        /// <summary>
        /// Subscriptions are stored on the phase switcher, so its handlers receive these events
        /// directly.
        /// </summary>
        public override event EventHandler<NumberOfSelectablePhasesEventArgs> NumberOfPhasesChanged
        {
            add => _switcher.NumberOfPhasesChanged += value;
            remove => _switcher.NumberOfPhasesChanged -= value;
        }
        public override event EventHandler<ContactorEventArgs> SwitchContactorSignal
        {
            add => _switcher.SwitchContactorSignal += value;
            remove => _switcher.SwitchContactorSignal -= value;
        }

        /// <summary>
        /// Same callback pattern as SwitchInterruptionState. The switcher performs the phase change
        /// and asks the zero-current manager to interrupt or resume around it.
        /// </summary>
        public override async Task SwitchNumberOfPhases(SelectablePhases phases)
        {
            await _switcher.DoSwitch(phases, (a) => _setpointZeroCurrentManager.SwitchInterruptionState(a, InitializeChargingCurrentSetpoint, WriteChargingCurrentSetpointToRegister));
        }

        #endregion

        #region Implementation of IElectricMeter

        public void SetEnergyConsumptionTotal(EnergyValue value)
        {
            // do nothing
        }

        /// <summary>
        /// Subscriptions to any of these events at SetupPolling time cause the current and power
        /// read to be scheduled.
        /// </summary>
        public event EventHandler<CurrentEventArgs> ChargingCurrentSumChanged;
        public event EventHandler<CurrentEventArgs> ChargingCurrentL1Changed;
        public event EventHandler<CurrentEventArgs> ChargingCurrentL2Changed;
        public event EventHandler<CurrentEventArgs> ChargingCurrentL3Changed;
        public event EventHandler<CurrentEventArgs> ChargingCurrentHighestPhaseValueChanged;
        public event EventHandler<PowerEventArgs> ChargingPowerSumChanged;
        public event EventHandler<PowerEventArgs> ChargingPowerL1Changed;
        public event EventHandler<PowerEventArgs> ChargingPowerL2Changed;
        public event EventHandler<PowerEventArgs> ChargingPowerL3Changed;
        /// <summary>
        /// A subscription here at SetupPolling time causes the energy read to be scheduled.
        /// </summary>
        public event EventHandler<EnergyEventArgs> EnergyConsumptionTotalChanged;

        //energy meter functionality is not used
        public event EventHandler<ElectricMeterErrorEventArgs> ElectricMeterErrorChanged
        {
            // Subscribing or unsubscribing throws NotSupportedException, so callers must not
            // attach handlers to this meter error event.
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }
        public event EventHandler<ElectricMeterCommErrorEventArgs> CommErrorChanged
        {
            // Throws NotSupportedException on subscribe and unsubscribe, like the meter error
            // event above.
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }
        public event EventHandler<ElectricMeterReachableErrorEventArgs> ReachableErrorChanged
        {
            // Throws NotSupportedException on subscribe and unsubscribe, like the other meter
            // error events.
            add => throw new NotSupportedException();
            remove => throw new NotSupportedException();
        }

        #endregion

        #region Event Dispatchers

        /// <summary>
        /// Event dispatcher for notifying subscribers of state switch.
        /// </summary>
        /// <param name="args">InterruptionStateEventArgs></param>
        private void OnInterruptionStateChanged(InterruptionStateEventArgs args)
        {
            // Raised on every successful status read, not only when the state changes.
            InterruptionStateChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Event dispatcher for notifying subscribers of changed charge point status.
        /// </summary>
        /// <param name="args">StatusEventArgs</param>
        private void OnStatusChanged(StatusEventArgs args)
        {
            // Raised on every successful status read, including the Illegal and Error statuses.
            StatusChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Event dispatcher for notifying subscribers of "CarConnection".
        /// </summary>
        /// <param name="args">CarConnectionEventArgs</param>
        private void OnCarConnectionChanged(CarConnectionEventArgs args)
        {
            // Never raised with Unknown, because ReadChargePointStatus filters it out.
            CarConnectionChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Event dispatcher for notifying subscribers of "charging state" changes.
        /// </summary>
        /// <param name="args">OperatingStateEventArgs</param>
        private void OnChargingStateChanged(OperatingStateEventArgs args)
        {
            // Raised only for non-error statuses, with Started for the charging statuses and
            // Stopped otherwise.
            ChargingStateChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Subscribed to the zero-current manager in the constructor. It re-raises the manager's
        /// event with this charge point as the sender.
        /// </summary>
        private void OnChargingCurrentSetpointChanged(object sender, CurrentEventArgs args)
        {
            ChargingCurrentSetpointChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Event dispatcher: chargingCurrentSum changed
        /// </summary>
        /// <param name="args">CurrentEventArgs</param>
        private void OnChargingCurrentSumChanged(CurrentEventArgs args)
        {
            // Receives the sum of all three phases, which is NaN-based if any phase was out of
            // range, depending on how CurrentValue adds.
            ChargingCurrentSumChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Event dispatcher: Available charging current L1 changed
        /// </summary>
        /// <param name="args">CurrentEventArgs</param>
        private void OnChargingCurrentL1Changed(CurrentEventArgs args)
        {
            ChargingCurrentL1Changed?.Invoke(this, args);
        }

        /// <summary>
        /// Event dispatcher: Available charging current L2 changed
        /// </summary>
        /// <param name="args">CurrentEventArgs</param>
        private void OnChargingCurrentL2Changed(CurrentEventArgs args)
        {
            ChargingCurrentL2Changed?.Invoke(this, args);
        }

        /// <summary>
        /// Event dispatcher: Available charging current L3 changed
        /// </summary>
        /// <param name="args">CurrentEventArgs</param>
        private void OnChargingCurrentL3Changed(CurrentEventArgs args)
        {
            ChargingCurrentL3Changed?.Invoke(this, args);
        }

        /// <summary>
        /// Event dispatcher: ChargingCurrent phase value with highest rating
        /// </summary>
        /// <param name="args">ChargingCurrentEventArgs</param>
        private void OnChargingCurrentHighestPhaseValueChanged(CurrentEventArgs args)
        {
            // Published before the individual phase events within the same polling pass.
            ChargingCurrentHighestPhaseValueChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Event dispatcher: Charging power sum current changed
        /// </summary>
        /// <param name="args">CurrentEventArgs</param>
        private void OnChargingPowerSumChanged(PowerEventArgs args)
        {
            // Raised only when the power register was read successfully.
            ChargingPowerSumChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Event dispatcher: Charging power L1 changed
        /// </summary>
        /// <param name="args">CurrentEventArgs</param>
        private void OnChargingPowerL1Changed(PowerEventArgs args)
        {
            // Receives either zero or the L1 share of the total power.
            ChargingPowerL1Changed?.Invoke(this, args);
        }

        /// <summary>
        /// Event dispatcher: Charging power L2 changed
        /// </summary>
        /// <param name="args">CurrentEventArgs</param>
        private void OnChargingPowerL2Changed(PowerEventArgs args)
        {
            ChargingPowerL2Changed?.Invoke(this, args);
        }

        /// <summary>
        /// Event dispatcher: Charging power L3 changed
        /// </summary>
        /// <param name="args">CurrentEventArgs</param>
        private void OnChargingPowerL3Changed(PowerEventArgs args)
        {
            ChargingPowerL3Changed?.Invoke(this, args);
        }

        /// <summary>
        /// Event dispatcher: energy meter changed
        /// </summary>
        /// <param name="args">EnergyEventArgs</param>
        private void OnEnergyConsumptionTotalChanged(EnergyEventArgs args)
        {
            // Receives the 32-bit watt-hour counter assembled from two registers.
            EnergyConsumptionTotalChanged?.Invoke(this, args);
        }

        private void OnInternalTemperatureChanged(TemperatureEventArgs e)
        {
            // May carry NaN when the reading falls outside ±200 °C.
            InternalTemperatureChanged?.Invoke(this, e);
        }

        private void OnTemperatureWarningChanged(TemperatureWarningEventArgs args)
        {
            // Raised only when a limit is crossed. Readings between Min and Max raise nothing.
            TemperatureWarningChanged?.Invoke(this, args);
        }
        #endregion
    }
}

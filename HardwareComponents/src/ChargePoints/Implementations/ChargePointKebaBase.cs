/*
 * Drives a charge point over Modbus TCP and also exposes its live measurements through the
 * electric-meter interface. ReInitIpConnections opens the Modbus master and forgets the detected
 * protocol version, CheckComponentAvailability identifies the version by probing registers,
 * SetupPolling schedules read jobs, and StartPolling starts the scheduler and lets the phase
 * switcher recover and initialise. Each read job turns a pair of holding registers into a 32-bit
 * value through ReadUint32Register, sends failures to one of two handlers, and raises the matching
 * events. Writes go through WriteRegister, which refuses to write while disconnected. Enabling or
 * disabling the station (register 5014) is the callback the phase switcher uses for interruptions
 * and phase changes.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using ErrorHandler;
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Events.ElectricMeters;
using HardwareComponents.Exceptions;
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponents.Interfaces.ElectricMeters;
using HardwareComponentsShared.DataTypes;
using HardwareComponentsShared.Events;
using HardwareComponentsShared.Exceptions;
using ModbusCommunicationManager.Settings;
using Schedulers;
using UnitValues;

namespace HardwareComponents.ChargePoints.Implementations;

public class ChargePointKebaBase : ChargePointCore, IElectricMeter
{
    /// <summary>
    /// Modbus register layout the device speaks; found by probing which firmware-version register
    /// answers (1018 for V102, 1013 for V101).
    /// </summary>
    internal enum ProtocolVersion
    {
        V101,
        V102
    }

    private readonly IPEndPoint _ipEndPoint;
    private readonly IScheduler _scheduler;
    private readonly bool _schedulerOwner;
    /// <summary>
    /// Null until a probe succeeds; ReInitIpConnections resets it so the version is probed again
    /// after every reconnect, and ReadFirmwareVersion probes it lazily when still null.
    /// </summary>
    private ProtocolVersion? _modbusProtocolVersion = null;
    /// <summary>
    /// Number of ReadChargingCurrent runs to skip after a setpoint write; set to 3 in SetupPolling
    /// only when setpoint subscribers exist, otherwise it stays 0 and no runs are skipped.
    /// </summary>
    private uint _chargingCurrentPollingDelay;
    /// <summary>
    /// Countdown loaded from _chargingCurrentPollingDelay by WriteChargingCurrent and decremented
    /// once per skipped ReadChargingCurrent run.
    /// </summary>
    private uint _chargingCurrentPollingDelayCount;

    private readonly IExternalPhaseSwitcher _switcher;

    public ChargePointKebaBase(ChargePointParameters p, IScheduler scheduler = null, Timers.ITimer connectingTimer = null, IExternalPhaseSwitcher phaseSwitcher = null) : base(p, connectingTimer)
    {
        _ipEndPoint = p.EndPoint;
        // A scheduler built here is owned by this instance, which _schedulerOwner records so
        // Dispose only disposes schedulers it created.
        _scheduler = scheduler ?? new Scheduler(p.Slot.Slot);
        _schedulerOwner = scheduler == null;

        // The switcher shares the same scheduler, so its work and the polling jobs run through one
        // scheduler instance.
        _switcher = phaseSwitcher ?? ExternalPhaseSwitcherCreator.Create(p, _scheduler);
    }

    protected override void CheckModbusConnection() { }

    /// <summary>
    /// Disposes any previous master before creating a new one, so a reconnect never leaves two open
    /// connections.
    /// </summary>
    public override void ReInitIpConnections()
    {
        if (modbusMaster != null)
        {
            modbusMaster.Dispose();
            modbusMaster = null;
        }

        _modbusProtocolVersion = null;

        try
        {
            // A new IPEndPoint copy is passed; any exception while creating the master is rethrown
            // as ComponentNotReachableException with the original as inner exception.
            modbusMaster = modbusCommManager.CreateModbusIP(new ModbusIpSettings(new IPEndPoint(_ipEndPoint.Address, _ipEndPoint.Port), false));
        }
        catch (Exception ex)
        {
            throw new ComponentNotReachableException("Connecting to charge point failed", ex);
        }

        if (modbusMaster == null) throw new ComponentNotReachableException("ModbusMaster instance is null");
    }

    /// <summary>
    /// Probes the V102 firmware register first and the V101 register second, with error reporting
    /// off so a failed probe leaves no read error behind; throws ComponentNotIdentifiableException
    /// when neither answers.
    /// </summary>
    public override void CheckComponentAvailability()
    {
        Logger.Debug("Modbus protocol version unknown, checking for v1.02 first, then v1.01");
        if (ReadUint32Register(1018, DebugLogReadException, false) != null)
        {
            _modbusProtocolVersion = ProtocolVersion.V102;
            Logger.Info("Modbus protocol version v1.02 found");
            return;
        }

        if (ReadUint32Register(1013, DebugLogReadException, false) != null)
        {
            _modbusProtocolVersion = ProtocolVersion.V101;
            Logger.Info("Modbus protocol version v1.01 found");
            return;
        }

        throw new ComponentNotIdentifiableException("Charge point not identifiable");
    }

    /// <summary>
    /// Subscriptions are checked once here, so handlers attached after this runs get no polling job
    /// for their event; only the status job is always added, at one-second intervals.
    /// </summary>
    protected override void SetupPolling()
    {
        if (ChargingCurrentSetpointChanged != null)
        {
            _chargingCurrentPollingDelay = 3;
            _scheduler.Add(ReadChargingCurrent, TimeSpan.FromSeconds(5));
        }

        _scheduler.Add(ReadChargePointStatus, TimeSpan.FromSeconds(1));

        // One job reads power and all three phase currents, so it is added when any current or
        // power event has a subscriber.
        if (ChargingCurrentSumChanged != null || ChargingCurrentHighestPhaseValueChanged != null ||
            ChargingCurrentL1Changed != null || ChargingCurrentL2Changed != null || ChargingCurrentL3Changed != null ||
            ChargingPowerL1Changed != null || ChargingPowerL2Changed != null || ChargingPowerL3Changed != null || ChargingPowerSumChanged != null)
        {
            _scheduler.Add(ReadCurrentRegisters, TimeSpan.FromSeconds(5));
        }

        if (SerialNumberChanged != null) _scheduler.Add(ReadSerialNumber, TimeSpan.FromSeconds(20));
        if (FirmwareVersionChanged != null) _scheduler.Add(ReadFirmwareVersion, TimeSpan.FromSeconds(20));
        if (EnergyConsumptionTotalChanged != null) _scheduler.Add(ReadEnergyConsumptionTotal, TimeSpan.FromSeconds(5));
        if (FaultStateChanged != null) _scheduler.Add(ReadFaultRegisters, TimeSpan.FromSeconds(5));
        if (RFIDTagChanged != null) _scheduler.Add(ReadRFIDRegisters, TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Blocks on the switcher tasks; recovery of an interrupted switch runs before phase switching
    /// is initialised, and both use the enable/disable write as their callback (Continued enables,
    /// anything else disables).
    /// </summary>
    public override void StartPolling()
    {
        Logger.Debug("Start polling");
        _scheduler.Start();

        _switcher.RecoverPhaseSwitch(state => EnableDisableChargingStation(state == InterruptionState.Continued)).GetAwaiter().GetResult();

        _switcher.InitializePhaseSwitching(state => EnableDisableChargingStation(state == InterruptionState.Continued)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Also aborts a phase switch in progress, so no switch step continues while polling is
    /// stopped.
    /// </summary>
    public override void StopPolling()
    {
        Logger.Debug("Stop polling");
        _scheduler?.Stop();

        _switcher.AbortPhaseSwitch();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // An injected scheduler is left alone; only one created in the constructor is disposed
            // here.
            if (_schedulerOwner) _scheduler?.Dispose();
            modbusMaster?.Dispose();
            modbusMaster = null;
        }

        base.Dispose(disposing);
    }

    #region NModbus wrappers with exception handling

    // Functions, which handles exceptions for read access
    private void HandleReadExceptionWithErrorReporting(ushort register, Exception ex)
    {
        if (ex is InvalidOperationException or TimeoutException || ex is IOException && !ex.Message.Contains("Unexpected byte count"))
        {
            Logger.Error($"Connection problem during read register {register}: {ex.Message}");
            ConnectionErrorOccurred();
        }
        else
        {
            Logger.Error($"Can't read register {register}: {ex.Message}");
            ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Read, ErrorHandler.Errors.FunctionSpecificErrors.Communication, register);
        }
    }

    /// <summary>
    /// Same split as HandleReadExceptionWithErrorReporting, but register-level failures are only
    /// logged at debug level and set no error; ReadFirmwareVersion uses it for its silent first
    /// probe.
    /// </summary>
    private void HandleReadExceptionWithoutErrorReporting(ushort register, Exception ex)
    {
        if (ex is InvalidOperationException or TimeoutException || ex is IOException && !ex.Message.Contains("Unexpected byte count"))
        {
            Logger.Error($"Connection problem during read register {register}: {ex.Message}");
            ConnectionErrorOccurred();
        }
        else
        {
            Logger.Debug($"Can't read register {register}: {ex.Message}");
        }
    }

    // Function to read a register
    private uint? ReadUint32Register(ushort register, OnReadException onReadExceptionCallback, bool errorReporting = true)
    {
        try
        {
            var registers = modbusMaster.ReadHoldingRegisters((byte)ClientId, register, 2);
            if (registers is not { Length: 2 }) throw new InvalidResponseLengthException(2, (uint?)registers?.Length);
            if (errorReporting)
                ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Read, ErrorHandler.Errors.FunctionSpecificErrors.NoError, register);
            return (uint)registers[0] << 16 | registers[1];
        }
        catch (Exception ex)
        {
            onReadExceptionCallback(register, ex);
        }

        return null;
    }

    // Functions, which handles exceptions for write access
    private bool WriteRegister(ushort register, ushort value)
    {
        bool HandleException(Exception ex)
        {
            // Unlike the read handlers, every IOException on a write counts as connection loss.
            if (ex is InvalidOperationException or TimeoutException or IOException)
            {
                Logger.Error($"Connection problem during write register {register}");
                ConnectionErrorOccurred();
            }
            else
            {
                Logger.Error($"Can't write register {register}: {ex}");
                ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Write, ErrorHandler.Errors.FunctionSpecificErrors.Communication, register);
            }
            return false;
        }

        if (!Connected)
        {
            Logger.Error($"Ignoring write to register {register}, because we are not connected.");
            return false;
        }

        try
        {
            modbusMaster.WriteSingleRegister((byte)ClientId, register, value);
        }
        catch (IOException ex) // Special Keba behavior - response start address is different from requested one
        {
            // The device may answer with start address 1024 instead of the requested one; only
            // that exact message is accepted, falling through to the success path below, while any
            // other IOException is handled as a failure.
            if (!ex.Message.StartsWith("Unexpected start address in response. Expected ") || !ex.Message.EndsWith(", received 1024."))
                return HandleException(ex);
        }
        catch (Exception ex)
        {
            return HandleException(ex);
        }

        ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Write, ErrorHandler.Errors.FunctionSpecificErrors.NoError, register);
        return true;
    }
    #endregion

    #region Special functions for reading units
    /// <summary>
    /// Maps the charging state (register 1000) to a status, using the cable state and the phase
    /// switcher for ambiguous cases: state 1 reads as Interrupted while the switcher holds an
    /// interruption, state 2 is PluggedIn only with cable state 7, and state 5 reads as Available
    /// only during a switch that has not interrupted, otherwise Interrupted.
    /// </summary>
    private ChargePointStatus ParseChargePointStatus(uint chargingState, uint cableState)
    {
        switch (chargingState)
        {
            case 0:
                return ChargePointStatus.Startup;
            case 1:
                return _switcher.Interrupted ? ChargePointStatus.Interrupted : ChargePointStatus.Available;
            case 2:
                return cableState != 7 ? ChargePointStatus.Available : ChargePointStatus.PluggedIn;
            case 3:
                return ChargePointStatus.Charging;
            case 4:
                return ChargePointStatus.Error;
            case 5:
                return _switcher.IsSwitching && !_switcher.Interrupted ? ChargePointStatus.Available : ChargePointStatus.Interrupted;
            default:
                Logger.Error($"Invalid state: 0x{chargingState}");
                return ChargePointStatus.Illegal;
        }
    }

    /// <summary>
    /// Polled every second. Reads charging state then cable state; if either read fails the whole
    /// cycle ends without raising any event.
    /// </summary>
    private void ReadChargePointStatus()
    {
        var chargingState = ReadUint32Register(1000, HandleReadExceptionWithErrorReporting);
        if (chargingState == null) return;
        var cableState = ReadUint32Register(1004, HandleReadExceptionWithErrorReporting);
        if (cableState == null) return;

        // Cable states 0, 1 and 3 mean no car, 5 and 7 mean a car is connected; any other value
        // raises no car-connection event.
        var carStatus = cableState switch
        {
            0 or 1 or 3 => CarConnection.Disconnected,
            5 or 7 => CarConnection.Connected,
            _ => CarConnection.Unknown,
        };
        if (carStatus != CarConnection.Unknown) OnCarConnectionChanged(new CarConnectionEventArgs(carStatus));

        var status = ParseChargePointStatus(chargingState.Value, cableState.Value);
        // This relies on the declared order of ChargePointStatus: any status between Error and
        // Interrupted, exclusive, during an active interruption causes the disable write (0
        // to 5014) to be sent again.
        if (Interruption == InterruptionState.Interrupted && status is > ChargePointStatus.Error and < ChargePointStatus.Interrupted)
        {
            // Writing 0 to 5014 disables the station again, keeping it off during the interruption
            // even though it reports a running state.
            if (WriteRegister(5014, 0))
            {
                Logger.Info($"Ignore new state {status} on active interruption and reset interrupt state.");
            }
            else
            {
                Logger.Error("Can't reset interrupt state on active interruption.");
            }
        }
        // Interruption is reported from the switcher's flag rather than from the Interruption
        // property set by EnableDisableChargingStation.
        OnInterruptionStateChanged(new InterruptionStateEventArgs(_switcher.Interrupted ? InterruptionState.Interrupted : InterruptionState.Continued));
        OnStatusChanged(new StatusEventArgs(status));
        // Charging covers every status from Charging up to, but not including, Interrupted in
        // the enum order.
        var charging = status >= ChargePointStatus.Charging && status < ChargePointStatus.Interrupted;
        OnChargingStateChanged(new OperatingStateEventArgs(charging ? OperatingState.Started : OperatingState.Stopped));
    }

    /// <summary>
    /// Skips its run while the post-write countdown is above zero, so a value read too soon after a
    /// setpoint write is not reported.
    /// </summary>
    private void ReadChargingCurrent()
    {
        // Wait value change successful write
        if (_chargingCurrentPollingDelayCount > 0)
        {
            _chargingCurrentPollingDelayCount--;
            return;
        }

        // Read current charging setpoint
        var value = ReadUint32Register(1100, HandleReadExceptionWithErrorReporting);
        if (value == null) return;

        // Register 1100 holds the active setpoint in milliampere.
        CurrentValue chargingCurrent = new MilliAmpere(value.Value);
        var setpoint = chargingCurrent;

        // A zero setpoint returns before any event or limit check.
        if (value.Value == 0) return;

        // comply with limits from ETS
        if (LoadCurrentLimits.PushIntoLimits(ref setpoint))
        {
            Logger.Info($"Enforcing CurrentSetpoint to ETS ChargeCurrent limit {setpoint}.");
            OnChargingCurrentSetpointChanged(new CurrentEventArgs(chargingCurrent));
            WriteChargingCurrent(setpoint);
        }
        else
        {
            OnChargingCurrentSetpointChanged(new CurrentEventArgs(chargingCurrent));
        }
    }

    /// <summary>
    /// Each register is read independently; a failed phase read drops only that phase from the
    /// maximum and the sum, and the per-phase power split needs the power reading plus that phase's
    /// current.
    /// </summary>
    private void ReadCurrentRegisters()
    {
        uint? highestCurrent = null;
        uint? totalCurrent = null;

        PowerValue sumPower = null;
        var value = ReadUint32Register(1020, HandleReadExceptionWithErrorReporting);
        if (value != null)
        {
            // The raw power is divided by 1000 to get watts: 11000000 becomes 11000 W.
            sumPower = new Watt(value.Value / 1000.0);
            OnChargingPowerSumChanged(new PowerEventArgs(sumPower));
        }

        var value1 = ReadUint32Register(1008, HandleReadExceptionWithErrorReporting);
        if (value1 != null)
        {
            OnChargingCurrentL1Changed(new CurrentEventArgs(new MilliAmpere(value1.Value)));
            highestCurrent = value1;
            totalCurrent = value1;
        }

        var value2 = ReadUint32Register(1010, HandleReadExceptionWithErrorReporting);
        if (value2 != null)
        {
            OnChargingCurrentL2Changed(new CurrentEventArgs(new MilliAmpere(value2.Value)));
            // Keeps the larger of the phase currents read so far; the first successful phase seeds
            // both the maximum and the sum.
            highestCurrent = highestCurrent == null ? value2 : (highestCurrent < value2 ? value2 : highestCurrent);
            totalCurrent = totalCurrent == null ? value2 : totalCurrent + value2;
        }

        var value3 = ReadUint32Register(1012, HandleReadExceptionWithErrorReporting);
        if (value3 != null)
        {
            OnChargingCurrentL3Changed(new CurrentEventArgs(new MilliAmpere(value3.Value)));
            highestCurrent = highestCurrent == null ? value3 : (highestCurrent < value3 ? value3 : highestCurrent);
            totalCurrent = totalCurrent == null ? value3 : totalCurrent + value3;
        }

        if (highestCurrent != null)
        {
            var current = new MilliAmpere(highestCurrent.Value);
            OnChargingCurrentHighestPhaseValueChanged(new CurrentEventArgs(current));
        }

        if (value1 != null && sumPower != null && totalCurrent != null)
        {
            // The sum power is split in proportion to this phase's share of the summed current: L1
            // 8000 mA, L2 8000 mA, L3 0 mA with 5520 W gives 2760 W, 2760 W and 0 W; a zero total
            // gives every phase 0 W instead of dividing by zero.
            double multiplier = totalCurrent == 0 ? 0 : (double)value1 / (double)totalCurrent;
            double powerL1 = sumPower.AsWatt * multiplier;
            OnChargingPowerL1Changed(new PowerEventArgs(new Watt(powerL1)));
        }

        if (value2 != null && sumPower != null && totalCurrent != null)
        {
            double multiplier = totalCurrent == 0 ? 0 : (double)value2 / (double)totalCurrent;
            double powerL2 = sumPower.AsWatt * multiplier;
            OnChargingPowerL2Changed(new PowerEventArgs(new Watt(powerL2)));
        }

        if (value3 != null && sumPower != null && totalCurrent != null)
        {
            double multiplier = totalCurrent == 0 ? 0 : (double)value3 / (double)totalCurrent;
            double powerL3 = sumPower.AsWatt * multiplier;
            OnChargingPowerL3Changed(new PowerEventArgs(new Watt(powerL3)));
        }

        if (totalCurrent != null)
        {
            var total = new MilliAmpere(totalCurrent.Value);
            OnChargingCurrentSumChanged(new CurrentEventArgs(total));
        }
    }

    /// <summary>
    /// The serial number is the decimal text of the 32-bit value in register 1014.
    /// </summary>
    private void ReadSerialNumber()
    {
        var value = ReadUint32Register(1014, HandleReadExceptionWithErrorReporting);
        if (value == null) return;
        OnSerialNumberChanged(new SerialNumberEventArgs(value.Value.ToString()));
    }

    /// <summary>
    /// With the protocol version still unknown, probes 1018 silently and then 1013 with reporting;
    /// a successful probe clears the read errors of both registers, since either may have been
    /// flagged earlier.
    /// </summary>
    private void ReadFirmwareVersion()
    {
        uint? value = null;

        if (_modbusProtocolVersion == null)
        {
            Logger.Debug("Modbus protocol version unknown, checking for v1.02 first, then v1.01");
            value = ReadUint32Register(1018, HandleReadExceptionWithoutErrorReporting, false);
            if (value != null)
            {
                _modbusProtocolVersion = ProtocolVersion.V102;
                Logger.Debug("Modbus protocol version v1.02 found");
                ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Read, ErrorHandler.Errors.FunctionSpecificErrors.NoError, 1013);
                ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Read, ErrorHandler.Errors.FunctionSpecificErrors.NoError, 1018);
            }
            else
            {
                value = ReadUint32Register(1013, HandleReadExceptionWithErrorReporting);
                if (value != null)
                {
                    _modbusProtocolVersion = ProtocolVersion.V101;
                    Logger.Debug("Modbus protocol version v1.01 found");
                    ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Read, ErrorHandler.Errors.FunctionSpecificErrors.NoError, 1013);
                    ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Read, ErrorHandler.Errors.FunctionSpecificErrors.NoError, 1018);
                }
                else
                {
                    Logger.Debug("No compatible Modbus protocol version found");
                    // Neither register answered, so a communication error is recorded against
                    // 1013.
                    ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Read, ErrorHandler.Errors.FunctionSpecificErrors.Communication, 1013);
                }
            }
        }
        else if (_modbusProtocolVersion == ProtocolVersion.V101)
        {
            value = ReadUint32Register(1013, HandleReadExceptionWithErrorReporting);
        }
        else if (_modbusProtocolVersion == ProtocolVersion.V102)
        {
            value = ReadUint32Register(1018, HandleReadExceptionWithErrorReporting);
        }

        if (value == null) return;

        // The top three bytes are major, minor and patch and the lowest byte is dropped:
        // 0x01020300 gives "1.2.3".
        var rawVersion = value.Value;
        var major = (rawVersion >> 24) & 0xFF;
        var minor = (rawVersion >> 16) & 0xFF;
        var patch = (rawVersion >> 8) & 0xFF;
        var versionString = major.ToString() + "." + minor.ToString() + "." + patch.ToString();
        OnFirmwareVersionChanged(new FirmwareVersionEventArgs(new FirmwareVersion(versionString)));
    }

    private void ReadEnergyConsumptionTotal()
    {
        var value = ReadUint32Register(1036, HandleReadExceptionWithErrorReporting);
        if (value == null) return;
        // Register 1036 counts in 0.1 Wh steps: 12345 becomes 1234.5 Wh.
        var wh = new WattHour(value.Value * 0.1);

        OnEnergyConsumptionTotalChanged(new EnergyEventArgs(wh));
    }

    /// <summary>
    /// The fault code is raised on every successful read; a nonzero code sets the
    /// component-specific error and zero clears it.
    /// </summary>
    private void ReadFaultRegisters()
    {
        var value = ReadUint32Register(1006, HandleReadExceptionWithErrorReporting);
        if (value == null) return;

        var fault = new FaultState(value.Value);

        OnFaultStateChanged(new FaultStateEventArgs(fault));

        if (value != 0)
            ErrorHandlerDelegates.SetError(ErrorHandler.Errors.ChargePointCore.FunctionUnspecificErrors.ComponentSpecificError);
        else
            ErrorHandlerDelegates.UnsetError(ErrorHandler.Errors.ChargePointCore.FunctionUnspecificErrors.ComponentSpecificError);
    }

    /// <summary>
    /// The tag is passed on as the raw 32-bit value of register 1500.
    /// </summary>
    private void ReadRFIDRegisters()
    {
        var value = ReadUint32Register(1500, HandleReadExceptionWithErrorReporting);
        if (value == null) return;
        OnRfidTagChanged(new RFIDEventArgs(value.Value));
    }

    /// <summary>
    /// Writes 1 (enable) or 0 (disable) to 5014. Interruption is updated only after a successful
    /// write, and the returned flag is what the switcher callbacks receive.
    /// </summary>
    private bool EnableDisableChargingStation(bool state)
    {
        Logger.Info((state ? "Enable" : "Disable") + " charge point");
        if (WriteRegister(5014, (ushort)(state ? 1 : 0)))
        {
            Interruption = state ? InterruptionState.Continued : InterruptionState.Interrupted;
            return true;
        }

        Logger.Error("Can't " + (state ? "enable" : "disable") + " charge point");
        return false;
    }
    #endregion

    /// <summary>
    /// The unlock write (0 to 5012) runs through the scheduler's DoOnce; a failed write is only
    /// logged, and the returned task does not report it.
    /// </summary>
    public override async Task UnlockCarConnection()
    {
        await (_scheduler?.DoOnce(() =>
        {
            Logger.Info("Unlock car connection");

            if (!WriteRegister(5012, 0)) Logger.Error("Can't unlock car connection");
        }) ?? Task.CompletedTask);
    }

    public override async Task SwitchInterruptionState(InterruptionState state)
    {
        await _switcher.DoInterruption(state, a => EnableDisableChargingStation(a == InterruptionState.Continued));
    }

    /// <summary>
    /// The countdown is loaded before the write, so setpoint polling pauses even when the write
    /// fails. The event is raised only after a successful write.
    /// </summary>
    private void WriteChargingCurrent(CurrentValue setpoint)
    {
        _chargingCurrentPollingDelayCount = _chargingCurrentPollingDelay;

        Logger.Info("Set new ChargingCurrent to " + setpoint);
        // Milliampere is cast to int and then to ushort; values allowed by
        // SetChargingCurrentSetpoint (at most 63000) fit within the 65535 register limit.
        var milliAmpere = (int)setpoint.AsMilliAmpere;
        if (!WriteRegister(5004, (ushort)milliAmpere))
        {
            Logger.Error("Can't set ChargingCurrent");
            return;
        }

        OnChargingCurrentSetpointChanged(new CurrentEventArgs(setpoint));
    }

    public override async Task SetChargingCurrentSetpoint(CurrentValue setpoint)
    {
        await (_scheduler?.DoOnce(() =>
        {
            // Accepts 6000 to 63000 mA inclusive; NaN or any value outside that range records a
            // ValueOutOfRange error for register 5004 and writes nothing.
            if (setpoint.IsNaN || setpoint.AsMilliAmpere is < 6000 or > 63000)
            {
                Logger.Error("ChargingCurrent out of range (<6000mA or >63000mA): " + setpoint);
                ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Write, ErrorHandler.Errors.FunctionSpecificErrors.ValueOutOfRange, 5004);
                return;
            }

            WriteChargingCurrent(setpoint);
        }) ?? Task.CompletedTask);
    }

    /// <summary>
    /// The switcher performs the phase change and uses the enable/disable write as its interruption
    /// callback.
    /// </summary>
    public override async Task SwitchNumberOfPhases(SelectablePhases phases)
    {
        await _switcher.DoSwitch(phases, state => EnableDisableChargingStation(state == InterruptionState.Continued));
    }

    #region Events
    public override event EventHandler<FaultStateEventArgs> FaultStateChanged;
    public override event EventHandler<CurrentEventArgs> ChargingCurrentSetpointChanged;
    public override event EventHandler<OperatingStateEventArgs> ChargingStateChanged;
    public override event EventHandler<SerialNumberEventArgs> SerialNumberChanged;
    public override event EventHandler<FirmwareVersionEventArgs> FirmwareVersionChanged;
    public override event EventHandler<RFIDEventArgs> RFIDTagChanged;

    public override event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged;
    public override event EventHandler<StatusEventArgs> StatusChanged;
    public override event EventHandler<CarConnectionEventArgs> CarConnectionChanged;

    /// <summary>
    /// Handlers are stored on the switcher, which raises the phase-count and contactor events
    /// itself.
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

    public void SetEnergyConsumptionTotal(EnergyValue value)
    {
        // ignored
    }

    public event EventHandler<CurrentEventArgs> ChargingCurrentSumChanged;
    public event EventHandler<CurrentEventArgs> ChargingCurrentHighestPhaseValueChanged;
    public event EventHandler<CurrentEventArgs> ChargingCurrentL1Changed;
    public event EventHandler<CurrentEventArgs> ChargingCurrentL2Changed;
    public event EventHandler<CurrentEventArgs> ChargingCurrentL3Changed;
    public event EventHandler<PowerEventArgs> ChargingPowerSumChanged;
    public event EventHandler<PowerEventArgs> ChargingPowerL1Changed;
    public event EventHandler<PowerEventArgs> ChargingPowerL2Changed;
    public event EventHandler<PowerEventArgs> ChargingPowerL3Changed;
    public event EventHandler<EnergyEventArgs> EnergyConsumptionTotalChanged;

    /// <summary>
    /// Meter error events are not offered; adding or removing a handler throws
    /// NotSupportedException.
    /// </summary>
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

    /// <summary>
    /// Each raiser invokes its event only when a handler is attached, and runs the handlers
    /// synchronously on the calling thread, such as the polling job that read the value.
    /// </summary>
    private void OnFaultStateChanged(FaultStateEventArgs e)
    {
        FaultStateChanged?.Invoke(this, e);
    }

    private void OnInterruptionStateChanged(InterruptionStateEventArgs e)
    {
        InterruptionStateChanged?.Invoke(this, e);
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

    private void OnChargingCurrentSetpointChanged(CurrentEventArgs e)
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

    private void OnEnergyConsumptionTotalChanged(EnergyEventArgs e)
    {
        EnergyConsumptionTotalChanged?.Invoke(this, e);
    }

    private void OnSerialNumberChanged(SerialNumberEventArgs e)
    {
        SerialNumberChanged?.Invoke(this, e);
    }

    private void OnFirmwareVersionChanged(FirmwareVersionEventArgs e)
    {
        FirmwareVersionChanged?.Invoke(this, e);
    }

    private void OnRfidTagChanged(RFIDEventArgs e)
    {
        RFIDTagChanged?.Invoke(this, e);
    }
    #endregion
}

using System;
using System.Linq;
using System.Threading.Tasks;
using ErrorHandler.Errors.ChargePointCore;
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Events.ElectricMeters;
using HardwareComponents.Exceptions;
using HardwareComponents.Extensions;
using HardwareComponents.Interfaces.ElectricMeters;
using HardwareComponentsShared.Events;
using ModbusCommunicationManager.Settings;
using NModbus;
using Schedulers;
using UnitValues;
using ComponentNotIdentifiableException = HardwareComponentsShared.Exceptions.ComponentNotIdentifiableException;
using ComponentNotReachableException = HardwareComponentsShared.Exceptions.ComponentNotReachableException;
using EnergyCounterEnergyInput = HardwareComponentsShared.EnergyCounterEnergyInput;
using FirmwareVersion = HardwareComponentsShared.DataTypes.FirmwareVersion;
using CarConnectionEventArgs = HardwareComponents.Events.ChargePoints.CarConnectionEventArgs;
using Parity = System.IO.Ports.Parity;
using FaultStateEventArgs = HardwareComponents.Events.ChargePoints.FaultStateEventArgs;
using FirmwareVersionEventArgs = HardwareComponentsShared.Events.FirmwareVersionEventArgs;
using InterruptionStateEventArgs = HardwareComponents.Events.ChargePoints.InterruptionStateEventArgs;
using ErrorToOperationRelationship = ErrorHandler.ErrorToOperationRelationship;
using Errors = ErrorHandler.Errors;
using OperatingStateEventArgs = HardwareComponents.Events.ChargePoints.OperatingStateEventArgs;
using StatusEventArgs = HardwareComponents.Events.ChargePoints.StatusEventArgs;
using Timeout = System.Threading.Timeout;
using ChargePointParameters =
    HardwareComponents.ChargePoints.ChargePointParameters;
using FunctionSpecificErrors = ErrorHandler.Errors.FunctionSpecificErrors;
using SerialNumberEventArgs = HardwareComponentsShared.Events.SerialNumberEventArgs;
using ElectricMeterError = HardwareComponents.Events.ElectricMeters.ElectricMeterErrorEventArgs;

namespace HardwareComponents.ChargePoints.Implementations;

/// <summary>
///     Class to control the ABB TerraAc charge point
/// </summary>
public class ChargePointAbbTerraAc : ChargePointCore, IElectricMeter
{
    private static readonly ushort REGISTER_CHARGING_CURRENT = 0x4100;

    private static readonly uint MaxTimeoutErrorCountWriteMultipleRegister = 2;

    #region Fields

    /// <summary>
    /// Starting as PluggedIn makes IsCurrentSetpointRegisterValid true before the first status poll
    /// has run.
    /// </summary>
    private ChargePointStatus _chargePointStatus = ChargePointStatus.PluggedIn;

    private readonly EnergyCounterEnergyInput _energyCounter = new();

    private readonly IScheduler _scheduler;

    private readonly bool _schedulerOwner;

    private UnitValues.CurrentValue? _maxSupportedCurrent;

    private uint _timeoutErrorCountWriteMultipleRegister;

    /// <summary>
    ///     Defines Modbus Charge point error situation.
    /// </summary>
    private readonly ChargePointRegisterDelay _statusOtherDelay = new(new ushort[] { 0, 1280 }, 2,
        new ushort[] { 0, 0x3F00 }, new ushort[] { 0, 512 });

    private UnitValues.CurrentValue? _chargeCurrentSetpoint;

    private UnitValues.CurrentValue? _lastChargingCurrentRegisterValue;

    /// <summary>
    ///     Charging current that is to be used after interruption has ended.
    /// </summary>
    private UnitValues.CurrentValue? _duringInterruptionCurrentSetpoint;

    #endregion

    #region Construction

    public ChargePointAbbTerraAc(ChargePointParameters p, IScheduler? scheduler = null, Timers.ITimer? connectingTimer = null)
        : base(p, connectingTimer)
    {
        // A scheduler created here is owned by this instance and disposed in Dispose. One passed
        // in by the caller is never disposed here.
        _scheduler = scheduler ?? new Scheduler(p.Slot.Slot);
        _schedulerOwner = scheduler is null;
        _energyCounter.EnergyValueChanged += OnEnergyConsumptionTotalChanged;
    }

    #endregion

    protected override void CheckModbusConnection()
    {
        // The line runs at 57600 baud with no parity and the driver enabler on. If no master is
        // returned, startup stops with an exception.
        this.modbusMaster = this.modbusCommManager.GetModbusRtu(
            new ModbusSerialSettings(slaveBusyRetryCount: true, SupportedBaudrates.Baud_57600, Parity.None));

        if (this.modbusMaster is null)
        {
            throw new NullReferenceException("ModbusMaster instance is null");
        }
    }

    #region Implementation of IChargePoint

    /// <summary>
    ///     Resets TimeOut counter
    /// </summary>
    public override void ReInitIpConnections()
    {
        // Clears the timeout count, so tolerance for write timeouts starts again from zero.
        this._timeoutErrorCountWriteMultipleRegister = 0;
    }

    public override void CheckComponentAvailability()
    {
        // This first read gets one retry. A timeout here becomes ComponentNotReachableException.
        // Any other failure becomes ComponentNotIdentifiableException.
        using (this.modbusMaster.WithRetries(1))
        {
            ReadOnCheckAvailability(16388, 2);
        }

        // The maximum supported current is later used as the upper bound in
        // SetChargingCurrentSetpoint.
        var maxSupportedCurrentRegisters = ReadOnCheckAvailability(16390, 2);
        this._maxSupportedCurrent = CurrentSetpointRegisterValueToCurrentValue(maxSupportedCurrentRegisters);

        if (this._maxSupportedCurrent is null)
        {
            throw new ComponentNotIdentifiableException("Charge point not identifiable");
        }

        var currentSetpointRegisters = ReadOnCheckAvailability(16398, 2);

        // _chargeCurrentSetpoint must be non-null after this, because ParseChargePointStatus and
        // SwitchInterruptionState dereference it without a check.
        InitializeCurrentSetpoint(currentSetpointRegisters);

        if (this._chargeCurrentSetpoint is null)
        {
            throw new ComponentNotIdentifiableException("Charge point not identifiable");
        }
    }

    /// <exception cref="ComponentNotReachableException">Charge point not reachable (time-out)</exception>
    /// <exception cref="ComponentNotIdentifiableException">Charge point not identifiable</exception>
    private ushort[] ReadOnCheckAvailability(ushort readRegister, ushort length)
    {
        var result = ReadRegisters(readRegister, length, OnReadException);

        if (result is null)
        {
            throw new ComponentNotIdentifiableException("Charge point not identifiable");
        }

        return result;

        // A timeout is thrown from inside ReadRegisters' catch block, so it propagates to the
        // caller instead of returning null. Other exceptions are only logged, and the null result
        // then becomes ComponentNotIdentifiableException.
        void OnReadException(ushort register, Exception ex)
        {
            if (ex is TimeoutException)
            {
                throw new ComponentNotReachableException("Charge point not reachable (time-out)");
            }

            this.DebugLogReadException(register, ex);
        }
    }

    private void InitializeCurrentSetpoint(ushort[] results)
    {
        if (results is null)
        {
            return;
        }

        this._chargeCurrentSetpoint = CurrentSetpointRegisterValueToCurrentValue(results);

        // If the station is interrupted and the device reports zero, the setpoint becomes the
        // configured maximum. Limits are not applied in that branch.
        if (Interruption == InterruptionState.Interrupted)
        {
            if (this._chargeCurrentSetpoint!.IsZero)
            {
                this._chargeCurrentSetpoint = this.LoadCurrentLimits.Max;
                return;
            }
        }
        else if (!this._chargeCurrentSetpoint!.IsZero && this.LoadCurrentLimits.PushIntoLimits(ref this._chargeCurrentSetpoint))
        {
            Logger.Info($@"Enforcing initialized CurrentSetpoint to ETS ChargeCurrent limit {
                this._chargeCurrentSetpoint}.");
        }
    }

    /// <summary>
    ///     Handles Exceptions provided by Modbus communication and error handling in case the register did read correctly
    ///     This method does not throw exceptions. If an exception occurs the <paramref name="onReadExceptionCallback" />
    ///     is used and null is returned.
    /// </summary>
    /// <param name="register">Register that is to read</param>
    /// <param name="len">length of the netto data that is to be read</param>
    /// <param name="onReadExceptionCallback">Callback that will be call when an exception occurs</param>
    /// <returns>Read ushort values or null if an exception occurred</returns>
    private ushort[]? ReadRegisters(ushort register, ushort len,
        OnReadException? onReadExceptionCallback)
    {
        try
        {
            var results = this.modbusMaster.ReadHoldingRegisters(this.ClientId, register, len);

            // A null result or a wrong word count is treated like any other read failure, so it
            // goes through the callback and returns null.
            if (results is null || results.Length != len)
            {
                throw new InvalidResponseLengthException(len, (uint?)results?.Length);
            }

            // After a successful read, SetError is called with NoError for this register, the
            // same value used after successful writes.
            ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Read, FunctionSpecificErrors.NoError, register);
            return results;
        }
        catch (Exception ex)
        {
            onReadExceptionCallback?.Invoke(register, ex);

            return null;
        }
    }

    /// <summary>
    ///     Writes a Modbus register value
    /// </summary>
    /// <param name="register">Register to write</param>
    /// <param name="value">Register value</param>
    /// <returns>true if writing is successful, otherwise false</returns>
    private bool WriteSingleRegister(ushort register, ushort value)
    {
        if (!this.Connected)
        {
            Logger.Error($"Ignoring write to register {register}, because we are not connected.");
            return false;
        }

        try
        {
            this.modbusMaster.WriteSingleRegister(this.ClientId, register, value);
        }
        catch (TimeoutException)
        {
            Logger.Error($"Timeout writing register {register}");
            // A timeout only signals a connection error. It does not record a register-specific
            // error.
            this.ConnectionErrorOccurred();
            return false;
        }
        catch (Exception ex)
        {
            Logger.Error($"Can't write register {register}: {ex}");
            ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Write, FunctionSpecificErrors.Communication, register);
            return false;
        }

        ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Write, FunctionSpecificErrors.NoError, register);
        return true;
    }

    /// <summary>
    ///     Writes multiple Modbus register values
    /// </summary>
    /// <param name="register">Register to write</param>
    /// <param name="values">Register values, sorted in ascending order by Index</param>
    /// <param name="enforceNoError">Flag to forbid generation of error infos</param>
    /// <param name="timeoutErrorHandling">
    ///     Flag determines whether or not special timeout error handling for regulation purposes is
    ///     enabled.
    /// </param>
    /// <returns>true if writing is successful, otherwise false</returns>
    private bool WriteMultipleRegisters(ushort register, ushort[] values, bool enforceNoError = false,
        bool timeoutErrorHandling = false)
    {
        if (!this.Connected)
        {
            Logger.Error($"Ignoring write to register {register}, because we are not connected.");
            return false;
        }

        try
        {
            this.modbusMaster.WriteMultipleRegisters(this.ClientId, register, values);
            // Any successful multi-register write resets the timeout counter, so the tolerance
            // below only counts consecutive timeouts.
            this._timeoutErrorCountWriteMultipleRegister = 0;
        }
        catch (TimeoutException)
        {
            // With timeout handling on, the first two consecutive timeouts are reported as success
            // and are not logged. The third is logged, raises a connection error and resets the
            // counter, so the cycle starts again.
            if (timeoutErrorHandling)
            {
                if (this._timeoutErrorCountWriteMultipleRegister < MaxTimeoutErrorCountWriteMultipleRegister)
                {
                    this._timeoutErrorCountWriteMultipleRegister++;
                    return true;
                }

                this._timeoutErrorCountWriteMultipleRegister = 0;
            }

            Logger.Error($"Timeout writing register {register}");
            this.ConnectionErrorOccurred();
            return false;
        }
        catch (SlaveException ex)
        {
            // Exception code 4 on the charging current register returns false without logging or
            // SetError, even when enforceNoError is false. Any other slave exception on any
            // register is reported normally.
            if (ex.SlaveExceptionCode.Equals((byte)4) &&
                register == REGISTER_CHARGING_CURRENT)
            {
                // This IEC ISO 15118 state error is caused by analysis of the EV request message and may be 
                // recognized and ignored.
                return false;
            }
            
            if (!enforceNoError)
            {
                Logger.Error($"Can't write register {register}: {ex}");
                ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Write, FunctionSpecificErrors.Communication,
                    register);
            }

            return false;
        }
        catch (Exception ex)
        {
            if (!enforceNoError)
            {
                Logger.Error($"Can't write register {register}: {ex}");
                ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Write, FunctionSpecificErrors.Communication,
                    register);
            }

            return false;
        }

        ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Write, FunctionSpecificErrors.NoError, register);
        return true;
    }

    /// <summary>
    ///     Adds readings to cyclic polling
    /// </summary>
    protected override void SetupPolling()
    {
        // Each optional poll is added only if a handler is attached when SetupPolling runs.
        // Handlers attached later do not start that poll.
        if (this.FirmwareVersionChanged != null)
        {
            _scheduler.Add(ReadFirmwareVersion, TimeSpan.FromSeconds(20));
        }

        if (this.SerialNumberChanged != null)
        {
            _scheduler.Add(ReadSerialNumber, TimeSpan.FromSeconds(20));
        }

        if (this.CarConnectionChanged != null)
        {
            _scheduler.Add(ReadCarConnection, TimeSpan.FromSeconds(1));
        }

        if (this.FaultStateChanged != null)
        {
            _scheduler.Add(ReadFaultRegisters, TimeSpan.FromSeconds(5));
        }

        if (this.ChargingCurrentSumChanged != null || this.ChargingCurrentL1Changed != null ||
            this.ChargingCurrentL2Changed != null || this.ChargingCurrentL3Changed != null ||
            this.ChargingCurrentHighestPhaseValueChanged != null || this.ChargingPowerSumChanged != null ||
            this.ChargingPowerL1Changed != null || this.ChargingPowerL2Changed != null ||
            this.ChargingPowerL3Changed != null)
        {
            _scheduler.Add(ReadCurrentRegisters, TimeSpan.FromSeconds(5));
        }

        if (this.EnergyConsumptionTotalChanged != null)
        {
            _scheduler.Add(ReadEnergyRegisters, TimeSpan.FromSeconds(5));
        }

        // Status, the cyclic setpoint write and the setpoint read are always scheduled, whatever
        // handlers are attached. The write is added with priority.
        _scheduler.Add(ReadChargePointStatus, TimeSpan.FromSeconds(1));
        _scheduler.AddPrio(WriteChargingCurrentSetpointCyclic, TimeSpan.FromSeconds(1));

        _scheduler.Add(ReadChargingCurrentSetpoint, TimeSpan.FromSeconds(2));
    }

    /// <summary>
    ///     Recurring readings from charge point
    /// </summary>
    public override void StartPolling()
    {
        Logger.Debug("Start polling");
        _scheduler.Start();
    }

    /// <summary>
    ///     Stops polling
    /// </summary>
    public override void StopPolling()
    {
        Logger.Debug("Stop polling");
        _scheduler?.Stop();
    }

    /// <summary>
    ///     Handles Exceptions provided by Modbus communication and error handling in case reading is not successful
    /// </summary>
    /// <param name="register">Register that was tried to read</param>
    /// <param name="ex">Exception</param>
    private void HandleReadException(ushort register, Exception ex)
    {
        if (ex is TimeoutException)
        {
            Logger.Error($"Timeout reading register {register}");
            this.ConnectionErrorOccurred();

            return;
        }

        Logger.Error($"Can't read register {register}: {ex.Message}");
        ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Read, FunctionSpecificErrors.Communication, register);
    }

    /// <summary>
    ///     Reads firmware version on installed ModBus and raises the <see cref="FirmwareVersionChanged" /> event.
    /// </summary>
    private void ReadFirmwareVersion()
    {
        var results = ReadRegisters(16388, 2, HandleReadException);

        if (results is null)
        {
            Logger.Error("Can't read firmware version");
            return;
        }

        // Each byte is printed in hex and the low byte of the second word is not used. For
        // example, {0x0102, 0x0300} gives "v1.2.3".
        var versionString = $"v{results[0] >> 8:X}.{results[0] & 0xFF:X}.{results[1] >> 8:X}";

        OnFirmwareVersionChanged(new FirmwareVersionEventArgs(new FirmwareVersion(versionString)));
    }

    /// <summary>
    ///     Reads serial number and raises the <see cref="SerialNumberChanged" /> event.
    /// </summary>
    private void ReadSerialNumber()
    {
        var results = ReadRegisters(16384, 4, HandleReadException);

        if (results is null)
        {
            Logger.Error("Can't read serial number");
            return;
        }

        // The words are reversed before Buffer.BlockCopy, which copies in host byte order. On a
        // little-endian host, tmp[7] is the high byte of the first register and tmp[0] the low
        // byte of the last.
        results = results.Reverse().ToArray();

        var tmp = new byte[results.Length * 2];
        Buffer.BlockCopy(results, 0, tmp, 0, results.Length * 2);

        // "-" is reported whenever any of the byte checks below fails, so the event is raised on
        // every successful read.
        var serialNumber = "-";
        if (tmp[7] is 0x47 or 0x50 or 0x53 or 0x54)
        {
            if (tmp[6] is 0x07 or 0x11 or 0x22)
            {
                if (tmp[5] == 0x04 && tmp[4] == 0x00 && tmp[3] is >= 0x01 and <= 0x53 && tmp[2] <= 0x99
                    && tmp[1] <= 0x99 && tmp[0] <= 0x99)
                {
                    serialNumber = $"{tmp[6]:X2}{tmp[5]:X}{tmp[3]:X2}{tmp[2]:X2}T{tmp[1]:X2}{tmp[0]:X2}";
                }
            }
        }

        OnSerialNumberChanged(new SerialNumberEventArgs(serialNumber));
    }

    /// <summary>
    ///     Parses modbus register and retrieve charge point state from it
    /// </summary>
    /// <param name="state">ushort[] with values read from modbus</param>
    /// <returns>ChargingStatus if parsing is successful, otherwise Illegal</returns>
    private ChargePointStatus ParseChargePointStatus(ushort[] state)
    {
        // Both words at 0xFFFF are rejected as Illegal before any bits are examined.
        if (state[1] == 0xFFFF && state[0] == 0xFFFF)
        {
            Logger.Error("Invalid state: " + state.ToHexString(false));
            return ChargePointStatus.Illegal;
        }

        // Any non-zero low byte in the second word means NotAvailable, whatever the state bits
        // hold.
        if ((state[1] & 0xFF) > 0)
        {
            return ChargePointStatus.NotAvailable;
        }

        // The state is taken from bits 8 to 13 of the second word. For example, 0x0400 gives 4,
        // which maps to Charging.
        var stateVal = (state[1] >> 8) & 0x3F;
        return stateVal switch
        {
            0x00 => ChargePointStatus.Available,
            0x01 => this._chargeCurrentSetpoint!.IsZero
                ? ChargePointStatus.Interrupted
                : ChargePointStatus.ManualStartupRequired,
            0x05 => ChargePointStatus.ManualStartupRequired,
            0x02 => ChargePointStatus.PluggedIn,
            0x03 => this._chargeCurrentSetpoint!.IsZero
                ? ChargePointStatus.Interrupted
                : ChargePointStatus.ManualStartupRequired,
            0x04 => ChargePointStatus.Charging,
            _ => LogError()
        };

        ChargePointStatus LogError()
        {
            Logger.Error($"Invalid state: {state.ToHexString(false)} -> 0x{stateVal:X}");

            return ChargePointStatus.Illegal;
        }
    }

    /// <summary>
    ///     Reads charge point status and raises <see cref="StatusChanged" /> event
    /// </summary>
    private void ReadChargePointStatus()
    {
        var results = _statusOtherDelay.Delay(ReadRegisters(16396, 2, HandleReadException));

        if (results is null)
        {
            return;
        }

        // The status is stored before the events are raised, because
        // IsCurrentSetpointRegisterValid reads it for the setpoint read and write.
        this._chargePointStatus = ParseChargePointStatus(results);
        var status = this._chargePointStatus;

        OnStatusChanged(new StatusEventArgs(status));
        OnInterruptionStateChanged(new InterruptionStateEventArgs(Interruption));

        // This range check relies on the enum order from Charging to ChargingAndVentilation.
        var isCharging = status >= ChargePointStatus.Charging && status <= ChargePointStatus.ChargingAndVentilation;
        OnChargingStateChanged(new OperatingStateEventArgs(isCharging ? OperatingState.Started : OperatingState.Stopped));
    }


    /// <summary>
    ///     Parses modbus register and retrieve car connection status from it
    /// </summary>
    /// <param name="state">ushort[] with values read from modbus</param>
    /// <param name="carConnection">out parameter: flag indicating whether car is connected or not</param>
    /// <returns>true if parsing was successful, otherwise false</returns>
    private bool ParseCarConnection(ushort[] state, out CarConnection carConnection)
    {
        // Only the second word is evaluated. An unmatched value sets a read error and raises no
        // event.
        switch (state[1])
        {
            case 0 or 1 or 0x0011:
                carConnection = CarConnection.Disconnected;
                return true;
            case 0x0101 or 0x0111:
                carConnection = CarConnection.Connected;
                return true;
            default:
                carConnection = CarConnection.Unknown;
                return false;
        }
    }

    /// <summary>
    ///     Reads car connection status and raised <see cref="CarConnectionChanged" /> event
    /// </summary>
    private void ReadCarConnection()
    {
        var results = ReadRegisters(16394, 2, HandleReadException);

        if (results is null)
        {
            return;
        }

        if (ParseCarConnection(results, out var carConnection))
        {
            ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Read, FunctionSpecificErrors.NoError,
                16394);
            if (carConnection != CarConnection.Unknown)
            {
                OnCarConnectionChanged(new CarConnectionEventArgs(carConnection));
            }
        }
        else
        {
            ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Read, FunctionSpecificErrors.Communication,
                16394);
        }
    }

    /// <summary>
    ///     Reads fault registers and raises <see cref="FaultStateChanged" /> event
    /// </summary>
    private void ReadFaultRegisters()
    {
        var results = ReadRegisters(16392, 2, HandleReadException);

        if (results is null)
        {
            return;
        }

        // The two words are joined into one 32-bit fault word, high word first. The event is
        // raised on every poll, and any non-zero value sets the unspecific error while zero clears
        // it.
        var faultState = (uint)(results[0] << 16 | results[1]);

        OnFaultStateChanged(new FaultStateEventArgs(new FaultState(faultState, 0, 0, 0)));
        if (faultState != 0)
        {
            ErrorHandlerDelegates.SetError(Errors.ChargePointCore.FunctionUnspecificErrors.ComponentSpecificError);
        }
        else
        {
            ErrorHandlerDelegates.UnsetError(Errors.ChargePointCore.FunctionUnspecificErrors.ComponentSpecificError);
        }
    }

    /// <summary>
    ///     Reads charging current setpoint and raised <see cref="ChargingCurrentSetpointChanged" />
    /// </summary>
    private void ReadChargingCurrentSetpoint()
    {
        CurrentValue? readCurrentSetpoint = null;

        if (IsCurrentSetpointRegisterValid())
        {
            // Current value can only be read in valid charging states as
            // specified by ABB
            var chargingCurrentRegister = ReadChargingCurrentSetpointRegister();

            // When the read fails, no setpoint event is raised for this cycle.
            if (chargingCurrentRegister is null) // exception occurred, just use last known values
            {
                return;
            }

            // A value counts only when it equals the previous read. For example, reads of 16 A and
            // then 16 A report 16 A. A first read, or a change to 10 A, yields null and falls back
            // to the stored setpoint.
            readCurrentSetpoint = LastChargingCurrentReadResponseHandling(chargingCurrentRegister);
            this._lastChargingCurrentRegisterValue = chargingCurrentRegister;
        }
        else
        {
            // This clears the comparison base, so after leaving a valid status the first read
            // again yields null.
            this._lastChargingCurrentRegisterValue = null;
        }

        if (Interruption == InterruptionState.Interrupted)
        {
            readCurrentSetpoint = CurrentValueHandlingOnInterruption(readCurrentSetpoint);
        }

        // If there is still no value, the event carries the stored setpoint, which may be zero or
        // null.
        readCurrentSetpoint ??= this._chargeCurrentSetpoint;

        OnChargingCurrentSetpointChanged(new CurrentEventArgs(readCurrentSetpoint));
    }

    /// <summary>
    ///     Read the charging current setpoint register from ChargePoint
    /// </summary>
    /// <returns>CurrentValue with the read value</returns>
    private UnitValues.CurrentValue? ReadChargingCurrentSetpointRegister()
    {
        var results = ReadRegisters(16398, 2, HandleReadException);

        if (results is null) // exception occurred, just use last known values
        {
            Logger.Error("Can't read charging current");
            return null;
        }

        return CurrentSetpointRegisterValueToCurrentValue(results);
    }

    /// <summary>
    ///     Handle the read response with some logic about calculation the value as ampere
    /// </summary>
    /// <param name="readCurrentSetpoint">current read setpoint value</param>
    /// <param name="asRoundedAmpereValue">flag for change value to rounded ampere</param>
    /// <returns>CurrentValue depending on state and parameters</returns>
    private UnitValues.CurrentValue? LastChargingCurrentReadResponseHandling(
        UnitValues.CurrentValue? readCurrentSetpoint,
        bool asRoundedAmpereValue = false)
    {
        // Charge Point only updates current value if it has been changed 
        // since its last request. If there is no update available, use 
        // last received current value. If there is still no current value 
        // available, something strange is going on.
        if (this._lastChargingCurrentRegisterValue is not null)
        {
            // Equality between the stored value and the new one decides whether the reading is
            // accepted.
            if (!this._lastChargingCurrentRegisterValue.Equals(readCurrentSetpoint))
            {
                return null;
            }
            else
            {
                if (asRoundedAmpereValue)
                {
                    return new MilliAmpere(readCurrentSetpoint!.AsRoundedAmpere * 1000);
                }
                else
                {
                    return readCurrentSetpoint;
                }
            }
        }
        else
        {
            return null;
        }
    }
    /// <summary>
    ///     Handles ChargingCurrentSetpoint during interruption
    /// </summary>
    /// <param name="readCurrentSetpoint">current read setpoint value</param>
    /// <returns>CurrentValue depending on state and parameters</returns>
    private UnitValues.CurrentValue? CurrentValueHandlingOnInterruption(UnitValues.CurrentValue? readCurrentSetpoint)
    {
        // If we are just entering interruption mode, store current setpoint 
        // prior to switching to interruption mode for later switching back
        // into normal mode.
        if (readCurrentSetpoint is not null && !readCurrentSetpoint.IsZero)
        {
            // While interrupted, a non-zero reading is clamped into the limits and kept as the
            // resume value, and the active setpoint is forced to zero. The event still carries the
            // unclamped reading.
            var limitedSetpoint = readCurrentSetpoint;

            if (this.LoadCurrentLimits.PushIntoLimits(ref limitedSetpoint))
            {
                Logger.Info($"Limiting CurrentSetpoint to ETS ChargeCurrent limit {readCurrentSetpoint}.");
            }

            this._duringInterruptionCurrentSetpoint = limitedSetpoint;

            Logger.Info($"Storing '{limitedSetpoint}' as new value and set interruption state.");
            this._chargeCurrentSetpoint = UnitValues.CurrentValue.CurrentZero;

            return readCurrentSetpoint;
        }

        // if we are interrupted, charging setpoint is not available.
        // fall back to setting prior to entering interruption.
        return this._duringInterruptionCurrentSetpoint;
    }

    /// <summary>
    ///     Reads energy registers and raises <see cref="EnergyConsumptionTotalChanged" /> event
    /// </summary>
    private void ReadEnergyRegisters()
    {
        var results = ReadRegisters(16414, 2, HandleReadException);

        if (results is null)
        {
            return;
        }

        // The energy total is a 32-bit watt-hour count, high word first. The counter raises
        // EnergyConsumptionTotalChanged through its own change event.
        EnergyValue energyTotal = new WattHour((uint)(results[0] << 16 | results[1]));
        this._energyCounter.SetEnergy(energyTotal);
    }

    /// <summary>
    ///     Reads current per phase registers and raises
    ///     <see
    ///         cref="OnChargingCurrentL1Changed(HardwareComponentsShared.Events.CurrentEventArgs)" />
    ///     ,
    ///     <see
    ///         cref="OnChargingCurrentL2Changed(HardwareComponentsShared.Events.CurrentEventArgs)" />
    ///     ,
    ///     <see
    ///         cref="OnChargingCurrentL3Changed(HardwareComponentsShared.Events.CurrentEventArgs)" />
    ///     , and
    ///     <see
    ///         cref="OnChargingCurrentSumChanged(HardwareComponentsShared.Events.CurrentEventArgs)" />
    ///     event
    /// </summary>
    private void ReadCurrentRegisters()
    {
        var resultCurrents = ReadRegisters(16400, 6, HandleReadException);

        if (resultCurrents is null)
        {
            return;
        }

        // If either read fails, no current or power events are raised for this cycle.
        var resultPower = ReadRegisters(16412, 2, HandleReadException);

        if (resultPower is null)
        {
            return;
        }

        var tmpCurrent1 = (uint)(resultCurrents[0] << 16 | resultCurrents[1]);
        var tmpCurrent2 = (uint)(resultCurrents[2] << 16 | resultCurrents[3]);
        var tmpCurrent3 = (uint)(resultCurrents[4] << 16 | resultCurrents[5]);

        // 0xFFFFFFFF marks a phase with no value, which becomes NaN.
        CurrentValue currentL1 = new MilliAmpere(tmpCurrent1 == 0xFFFFFFFF ? double.NaN : tmpCurrent1);
        CurrentValue currentL2 = new MilliAmpere(tmpCurrent2 == 0xFFFFFFFF ? double.NaN : tmpCurrent2);
        CurrentValue currentL3 = new MilliAmpere(tmpCurrent3 == 0xFFFFFFFF ? double.NaN : tmpCurrent3);

        var currentSum = currentL1;
        // NaN phases are skipped in the sum. For example, L1 6000 mA, L2 NaN and L3 5000 mA give
        // 11000 mA. The sum is NaN only if every phase is NaN.
        currentSum = currentSum.IsNaN ? currentL2 : (currentL2.IsNaN ? currentSum : currentSum + currentL2);
        currentSum = currentSum.IsNaN ? currentL3 : (currentL3.IsNaN ? currentSum : currentSum + currentL3);

        var currentMax = currentL1;
        currentMax = currentMax < currentL2 ? currentL2 : currentMax;
        currentMax = currentMax < currentL3 ? currentL3 : currentMax;

        OnChargingCurrentHighestPhaseValueChanged(new CurrentEventArgs(currentMax));

        var tmpPower = (uint)(resultPower[0] << 16 | resultPower[1]);
        var power = new Watt(tmpPower == 0xFFFFFFFF ? double.NaN : tmpPower);
        // Total power is split in proportion to the phase currents. For example, 11000 W with L1
        // at 5000 of 15000 mA gives about 3667 W for L1. A zero sum gives 0 W for each phase.
        var powerFactorL1 = currentSum.IsZero ? 0 : currentL1 / currentSum;
        var powerL1 = new Watt(power.AsWatt * powerFactorL1);
        var powerFactorL2 = currentSum.IsZero ? 0 : currentL2 / currentSum;
        var powerL2 = new Watt(power.AsWatt * powerFactorL2);
        var powerFactorL3 = currentSum.IsZero ? 0 : currentL3 / currentSum;
        var powerL3 = new Watt(power.AsWatt * powerFactorL3);

        OnChargingCurrentSumChanged(new CurrentEventArgs(currentSum));
        OnChargingCurrentL1Changed(new CurrentEventArgs(currentL1));
        OnChargingCurrentL2Changed(new CurrentEventArgs(currentL2));
        OnChargingCurrentL3Changed(new CurrentEventArgs(currentL3));
        OnChargingPowerSumChanged(new PowerEventArgs(power));
        OnChargingPowerL1Changed(new PowerEventArgs(powerL1));
        OnChargingPowerL2Changed(new PowerEventArgs(powerL2));
        OnChargingPowerL3Changed(new PowerEventArgs(powerL3));
    }

    /// <summary>
    ///     Sets setpoint for charging current
    /// </summary>
    /// <param name="setpoint">Charging current that is to be set</param>
    public override async Task SetChargingCurrentSetpoint(UnitValues.CurrentValue setpoint)
    {
        await (_scheduler?.DoOnce(() =>
        {
            // NaN, negative values and values above the read maximum are rejected with an
            // out-of-range error, and nothing is stored.
            if (setpoint.IsNaN || setpoint.AsAmpere < 0 || setpoint > this._maxSupportedCurrent)
            {
                Logger.Error($"ChargingCurrent out of range [0..{this._maxSupportedCurrent!.ToAmpereString()}]): {
                    setpoint.ToAmpereString()}");
                ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Write,
                    FunctionSpecificErrors.ValueOutOfRange, REGISTER_CHARGING_CURRENT);
                return;
            }

            // Charge point cannot cope with current setpoints in a fractional ampere steps.
            setpoint = new MilliAmpere(setpoint.AsRoundedAmpere * 1000);

            Logger.Info($"Set new ChargingCurrent to {setpoint.ToMilliAmpereString()}");

            // While interrupted, only the resume value changes. The active setpoint stays zero
            // until interruption ends.
            if (Interruption == InterruptionState.Interrupted)
            {
                // Is interrupted. Store setpoint for later use.
                this._duringInterruptionCurrentSetpoint = setpoint;
                Logger.Info("ChargePoint is currently interrupted, new ChargingCurrent is deferred.");
            }
            else
            {
                // The setpoint is stored before the write, so the cyclic writer repeats it even
                // when this direct write is skipped or fails.
                this._chargeCurrentSetpoint = setpoint;

                // Write new current setpoint directly when already running.
                WriteChargingCurrentSetpoint(this._chargeCurrentSetpoint);
            }
        }) ?? Task.CompletedTask);
    }

    /// <summary>
    ///     Writes the charging current setpoint cyclically.
    /// </summary>
    private void WriteChargingCurrentSetpointCyclic()
    {
        if (this._chargeCurrentSetpoint is null)
        {
            return;
        }

        var setpoint = CurrentSetpointValueToRegisterValue(this._chargeCurrentSetpoint, true);

        if (setpoint is not null)
        {
            // The cyclic write is repeated every second, so it runs without retries. A missed
            // write is covered by the next cycle and by the timeout tolerance in
            // WriteMultipleRegisters.
            using var _ = this.modbusMaster.WithRetries(0);
            // enforceNoError suppresses logging and error reporting for non-timeout failures of
            // this cyclic write. Timeouts still go through the counted handling.
            WriteMultipleRegisters(REGISTER_CHARGING_CURRENT, setpoint, true, true);
        }
    }

    /// <summary>
    ///     Writes charging current setpoint
    /// </summary>
    /// <param name="setpoint">Charging current setpoint that is to be set</param>
    /// <returns>true if writing is successful, otherwise false</returns>
    private bool WriteChargingCurrentSetpoint(UnitValues.CurrentValue setpoint)
    {
        // Charge point only allows writing of the current at certain states.
        // Writing it otherwise breaks charge point processing. See also
        // ABB extension of MODBUS/TCP documentation.
        if (!IsCurrentSetpointRegisterValid())
        {
            // When the status does not allow the write, this returns true. Callers such as
            // SwitchInterruptionState then commit their new state anyway, and the cyclic writer
            // sends the stored setpoint later.
            return true;
        }

        var register = CurrentSetpointValueToRegisterValue(setpoint);
        if (register is not null)
        {
            if (!WriteMultipleRegisters(REGISTER_CHARGING_CURRENT, register))
            {
                Logger.Error("Can't set ChargingCurrent");
                return false;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    ///     Sets interruption state
    /// </summary>
    /// <param name="state">
    ///     Interruption state (<see cref="InterruptionState.Interrupted" /> or <see cref="InterruptionState.Continued" />)
    ///     that is to be set
    /// </param>
    public override async Task SwitchInterruptionState(InterruptionState state)
    {
        await (_scheduler?.DoOnce(() =>
        {
            if (state.Equals(InterruptionState.Interrupted))
            {
                // Switch interruption into ON state
                if (!this._chargeCurrentSetpoint!.IsZero)
                {
                    this._duringInterruptionCurrentSetpoint = this._chargeCurrentSetpoint;
                }

                // On success, or when the write was skipped because of the status, the setpoint
                // becomes zero and the state becomes Interrupted. On a real write failure both
                // stay unchanged.
                if (WriteChargingCurrentSetpoint(CurrentValue.CurrentZero))
                {
                    this._chargeCurrentSetpoint = CurrentValue.CurrentZero;
                    Interruption = InterruptionState.Interrupted;
                }
                else
                {
                    Logger.Error("Can't enable interruption");
                }
            }
            else
            {
                // If nothing was stored before, resuming writes the current setpoint again, which
                // may itself be zero.
                if (this._duringInterruptionCurrentSetpoint is null)
                {
                    this._duringInterruptionCurrentSetpoint = this._chargeCurrentSetpoint;
                }

                // Switch interruption into OFF state
                if (WriteChargingCurrentSetpoint(this._duringInterruptionCurrentSetpoint!))
                {
                    this._chargeCurrentSetpoint = this._duringInterruptionCurrentSetpoint;
                    Interruption = InterruptionState.Continued;
                }
                else
                {
                    Logger.Error("Can't disable interruption");
                }
            }
        }) ?? Task.CompletedTask);
    }

    /// <summary>
    ///     Sets operating state
    /// </summary>
    /// <param name="state">
    ///     Operating state (<see cref="OperatingState.Started" /> or <see cref="OperatingState.Stopped" />) that is to be set
    /// </param>
    public override async Task SwitchOperationState(OperatingState state)
    {
        await (_scheduler?.DoOnce(() =>
        {
            Logger.Info("Switch operating state to: " + (state == OperatingState.Started ? "started" : "stopped"));
            // Writing 0 starts the station and writing 1 stops it.
            if (!WriteSingleRegister(0x4105, (ushort)(state == OperatingState.Started ? 0 : 1)))
            {
                Logger.Error("Can't set operation state");
            }
        }) ?? Task.CompletedTask);
    }

    public override event EventHandler<FaultStateEventArgs>? FaultStateChanged;
    public override event EventHandler<StatusEventArgs>? StatusChanged;
    public override event EventHandler<CarConnectionEventArgs>? CarConnectionChanged;
    public override event EventHandler<OperatingStateEventArgs>? ChargingStateChanged;
    public override event EventHandler<InterruptionStateEventArgs>? InterruptionStateChanged;
    public override event EventHandler<CurrentEventArgs>? ChargingCurrentSetpointChanged;
    public override event EventHandler<SerialNumberEventArgs>? SerialNumberChanged;
    public override event EventHandler<FirmwareVersionEventArgs>? FirmwareVersionChanged;

    /// <inheritdoc />
    public void SetEnergyConsumptionTotal(EnergyValue value) => this._energyCounter.Value = value;

    /// <inheritdoc />
    public event EventHandler<CurrentEventArgs>? ChargingCurrentSumChanged;

    /// <inheritdoc />
    public event EventHandler<CurrentEventArgs>? ChargingCurrentHighestPhaseValueChanged;

    /// <inheritdoc />
    public event EventHandler<CurrentEventArgs>? ChargingCurrentL1Changed;

    /// <inheritdoc />
    public event EventHandler<CurrentEventArgs>? ChargingCurrentL2Changed;

    /// <inheritdoc />
    public event EventHandler<CurrentEventArgs>? ChargingCurrentL3Changed;

    /// <inheritdoc />
    public event EventHandler<PowerEventArgs>? ChargingPowerSumChanged;

    /// <inheritdoc />
    public event EventHandler<PowerEventArgs>? ChargingPowerL1Changed;

    /// <inheritdoc />
    public event EventHandler<PowerEventArgs>? ChargingPowerL2Changed;

    /// <inheritdoc />
    public event EventHandler<PowerEventArgs>? ChargingPowerL3Changed;

    /// <inheritdoc />
    public event EventHandler<EnergyEventArgs>? EnergyConsumptionTotalChanged;

    /// <inheritdoc />
    public event EventHandler<ElectricMeterError>? ElectricMeterErrorChanged
    {
        // This class raises no meter error events. Subscribing or unsubscribing throws.
        add => throw new NotSupportedException();
        remove => throw new NotSupportedException();
    }

    /// <inheritdoc />
    public event EventHandler<ElectricMeterCommErrorEventArgs>? CommErrorChanged
    {
        add => throw new NotSupportedException();
        remove => throw new NotSupportedException();
    }

    /// <inheritdoc />
    public event EventHandler<ElectricMeterReachableErrorEventArgs>? ReachableErrorChanged
    {
        add => throw new NotSupportedException();
        remove => throw new NotSupportedException();
    }

    #endregion

    #region EventPublisher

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

    private void OnChargingCurrentSetpointChanged(CurrentEventArgs args)
    {
        ChargingCurrentSetpointChanged?.Invoke(this, args);
    }

    private void OnChargingCurrentSumChanged(CurrentEventArgs args)
    {
        ChargingCurrentSumChanged?.Invoke(this, args);
    }

    private void OnChargingCurrentHighestPhaseValueChanged(CurrentEventArgs args)
    {
        ChargingCurrentHighestPhaseValueChanged?.Invoke(this, args);
    }

    private void OnChargingCurrentL1Changed(CurrentEventArgs args)
    {
        ChargingCurrentL1Changed?.Invoke(this, args);
    }

    private void OnChargingCurrentL2Changed(CurrentEventArgs args)
    {
        ChargingCurrentL2Changed?.Invoke(this, args);
    }

    private void OnChargingCurrentL3Changed(CurrentEventArgs args)
    {
        ChargingCurrentL3Changed?.Invoke(this, args);
    }

    private void OnChargingPowerSumChanged(PowerEventArgs args)
    {
        ChargingPowerSumChanged?.Invoke(this, args);
    }

    private void OnChargingPowerL1Changed(PowerEventArgs args)
    {
        ChargingPowerL1Changed?.Invoke(this, args);
    }

    private void OnChargingPowerL2Changed(PowerEventArgs args)
    {
        ChargingPowerL2Changed?.Invoke(this, args);
    }

    private void OnChargingPowerL3Changed(PowerEventArgs args)
    {
        ChargingPowerL3Changed?.Invoke(this, args);
    }

    private void OnEnergyConsumptionTotalChanged(object sender, EnergyEventArgs args)
    {
        EnergyConsumptionTotalChanged?.Invoke(this, args);
    }

    private void OnSerialNumberChanged(SerialNumberEventArgs args)
    {
        SerialNumberChanged?.Invoke(this, args);
    }

    private void OnFirmwareVersionChanged(FirmwareVersionEventArgs e)
    {
        FirmwareVersionChanged?.Invoke(this, e);
    }

    private bool IsCurrentSetpointRegisterValid()
    {
        // These are the only states in which the setpoint register is read or written directly.
        return this._chargePointStatus == ChargePointStatus.Charging ||
               this._chargePointStatus == ChargePointStatus.PluggedIn ||
               this._chargePointStatus == ChargePointStatus.Interrupted;
    }

    private CurrentValue? CurrentSetpointRegisterValueToCurrentValue(ushort[]? setpointRegisterValue)
    {
        if (setpointRegisterValue is null)
        {
            return null;
        }

        if (setpointRegisterValue.Length != 2)
        {
            Logger.Error($"ChargingCurrent out of expected size of 2: {setpointRegisterValue.Length}");
            return null;
        }

        // Joins the two words high word first into milliamperes, e.g. {0x0000, 0x3E80} gives 16000
        // mA (16 A) and {0x0001, 0x1170} gives 70000 mA. Only the pair 0xFFFF/0xFFFF becomes NaN;
        // any other value, including zero, is taken as a current.
        return new MilliAmpere(setpointRegisterValue[0] != 0xFFFF || setpointRegisterValue[1] != 0xFFFF
            ? (setpointRegisterValue[0] << 16 | setpointRegisterValue[1])
            : double.NaN);
    }

    private ushort[]? CurrentSetpointValueToRegisterValue(CurrentValue setpoint, bool forceAnNoError = false)
    {
        if (setpoint is null)
        {
            return null;
        }

        // This is the reverse of CurrentSetpointRegisterValueToCurrentValue, high word first. For
        // example, 16 A gives 16000 and is sent as {0, 16000}; 70 A gives 70000 and is sent as {1,
        // 4464}.
        var tmp = (uint)setpoint.AsRoundedMilliAmpere;

        return new[] { (ushort)(tmp >> 16), (ushort)tmp };
    }

    #endregion

    #region Dispose

    /// <summary>
    ///     Disposes resources
    /// </summary>
    /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only a scheduler this instance created is disposed here.
            if (this._schedulerOwner)
            {
                _scheduler?.Dispose();
            }

            this._energyCounter.EnergyValueChanged -= OnEnergyConsumptionTotalChanged;

            // After disposal the master is null, so no polling or write may run.
            this.modbusMaster = null!;
        }

        base.Dispose(disposing);
    }

    #endregion
}

using System;
using System.IO.Ports;
using System.Text;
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
using HardwareComponentsShared;
using HardwareComponentsShared.DataTypes;
using HardwareComponentsShared.Events;
using HardwareComponentsShared.Exceptions;
using ModbusCommunicationManager.Settings;
using Schedulers;
using Timers;
using UnitValues;

namespace HardwareComponents.ChargePoints.Implementations;

/// <inheritdoc cref="ChargePointCore"/>
/// <summary>
/// Implementation of a charge point of the type Mennekes Amtron with modbus RTU interface.
/// </summary>
public abstract class ChargePointMennekesAmtronBase : ChargePointCore, IElectricMeter, IDisposable
{
    #region Modbus Holding Register

    private enum KnownProtocolVersion : ushort
    {
        V100 = 0x100,
        V102 = 0x102
    }

    /// <summary>
    /// 3334 / 0x0D06 / Lock mode
    /// </summary>
    private const ushort LockModeRegister = 0x0D06;

    /// <summary>
    /// 3332 / 0x0D04 / Setpoint requested phases (0=3, 1=1)
    /// </summary>
    private const ushort RequestedPhasesRegister = 0x0D04;

    /// <summary>
    /// 770 / 0x0302: Current setpoint register (in A).
    /// </summary>
    private const ushort CurrentMaxHoldingRegister = 0x0302;

    /// <summary>
    /// 3333 / 0x0D05 / ChargingRelease
    /// - 0 = interrupted
    /// - 1 = allowed
    /// </summary>
    private const ushort ChargingReleaseRegister = 0x0D05;

    #endregion Modbus Holding Register

    /// <summary>
    /// Scheduler to poll data from the charge point.
    /// </summary>
    private readonly IScheduler? _scheduler;

    /// <summary>
    /// Indicates whether a availability check is running or not.
    /// </summary>
    private bool _runAvailabilityCheck;

    /// <summary>
    /// Indicates whether the underlying scheduler instance is owned by this instance.
    /// </summary>
    private readonly bool _schedulerOwner;

    /// <summary>
    /// Indicates whether the phase switching is enabled or not.
    /// </summary>
    private readonly bool _phaseSwitchingIsEnabled;

    /// <summary>
    /// Modbus protocol version installed on the device.
    /// </summary>
    private ushort _modbusProtocolVersion = (ushort) KnownProtocolVersion.V100;

    /// <summary>
    /// Detector for station phase switch.
    /// </summary>
    private readonly IChargePointMennekesAmtronBasePhaseSwitchStateDetector _phaseSwitchStateDetector;

    /// <summary>
    /// Energy consumption monitoring.
    /// </summary>
    private readonly EnergyCounterEnergyInput _energyCounter = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="ChargePointMennekesAmtronBase"/> class.
    /// </summary>
    /// <param name="p">The additional charging station setup parameters.</param>
    /// <param name="scheduler"></param>
    /// <param name="connectingTimer">A timer instance used to delay a connection to the device.</param>
    /// <param name="phaseSwitchStateDetector"></param>
    protected ChargePointMennekesAmtronBase(ChargePointParameters p, IScheduler? scheduler = null, ITimer? connectingTimer = null, IChargePointMennekesAmtronBasePhaseSwitchStateDetector? phaseSwitchStateDetector = null)
        : base(p, connectingTimer)
    {
        // With no scheduler injected, one is created for this slot and this instance owns it; see
        // Dispose.
        _scheduler = scheduler ?? new Scheduler(p.Slot.Slot);
        _schedulerOwner = scheduler == null;

        _energyCounter.EnergyValueChanged += OnEnergyConsumptionTotalChanged;

        _phaseSwitchingIsEnabled = p.PhaseSwitchingPossible;
        _phaseSwitchStateDetector = phaseSwitchStateDetector ?? new ChargePointMennekesAmtronBasePhaseSwitchStateDetector(Logger);
        _phaseSwitchStateDetector.NumberOfPhasesChanged += OnNumberOfPhasesChanged;
    }

    /// <inheritdoc />
    protected override void CheckModbusConnection()
    {
        // The device is reached over RTU at 57600 baud, 8 data bits, no parity and two stop bits.
        modbusMaster = modbusCommManager!.GetModbusRtu(
            new ModbusSerialSettings(
                true,
                SupportedBaudrates.Baud_57600,
                Parity.None,
                8,
                StopBits.Two
            )
        );

        if (modbusMaster is null)
            throw new NullReferenceException("ModbusMaster instance is null");
    }

    /// <inheritdoc />
    public override void ReInitIpConnections()
    {
        // not used on this charger
    }

    /// <inheritdoc />
    public override void CheckComponentAvailability()
    {
        try
        {
            //do an availability check
            _runAvailabilityCheck = true;

            //limit retries
            using (modbusMaster.WithRetries(1))
            {
                //check if we have an answer and the needed registers are identifiable
                var r = ReadHoldingRegisters(0x000,//0x000 / 0 / Protocol version
                    1,
                    (register, exception) =>
                    {
                        // Only a timeout aborts the check as unreachable. Other read errors are
                        // just logged, which leaves r null, and the null check below turns that
                        // into not identifiable.
                        if (exception is TimeoutException)
                            throw new ComponentNotReachableException(
                                "Charge point not reachable (time-out)");

                        DebugLogReadException(register, exception);
                    });

                // ushort.MaxValue in the protocol version register is treated as a missing or
                // unidentified device, not as a version.
                if (r == null || r[0] == ushort.MaxValue)
                    throw new ComponentNotIdentifiableException("Charge point not identifiable");

                //save modbus protocol version
                _modbusProtocolVersion = r[0];

                Logger.Info($"Modbus protocol version {_modbusProtocolVersion:x4} found");
            }

            if (_phaseSwitchingIsEnabled)
            {
                // Phase switching uses registers that protocol versions below 1.0.2 do not
                // provide, so a mismatch fails the availability check instead of failing later at
                // runtime.
                if (_modbusProtocolVersion < (ushort) KnownProtocolVersion.V102)
                {
                    throw new ComponentProtocolVersionMissMatch("The enabled phase switching feature requires a modbus protocol version equal or greater than 1.0.2.");
                }

                var pauseTimespan = ReadPhaseSwitchingPause();

                if (!pauseTimespan.HasValue)
                {
                    throw new ComponentNotIdentifiableException("Pause register not readable");
                }

                Logger.Info($"PhaseSwitchingPause is set to {pauseTimespan.Value} on device.");

                // The detector timeout is the device's own pause plus one minute of margin, e.g. a
                // 300 s pause gives a 6 minute timeout, so a switch is not abandoned while the
                // station is still pausing on purpose.
                _phaseSwitchStateDetector.SetTimeout(pauseTimespan.Value + TimeSpan.FromMinutes(1));

                var currentPhaseConfig = ReadCurrentPhaseConfig();

                if (!currentPhaseConfig.HasValue)
                {
                    throw new ComponentNotIdentifiableException("Requested phases register not readable");
                }

                // The detector is seeded from the register as if a switch to that phase count were
                // in progress, so the first cable-state polls confirm the actual state.
                _phaseSwitchStateDetector.SwitchNumberOfPhases(
                    currentPhaseConfig == SelectablePhases.P1
                        ? SelectablePhasesState.SwitchingToP1
                        : SelectablePhasesState.SwitchingToP3
                );
            }

            //prevent an unsolicited interruption
            WriteRegister(LockModeRegister, 0);

            //read current ChargingCurrent setpoint on WallBox to prevent an unsolicited changing
            if (ReadChargingCurrentSetpointRegister() is { } currentSetpoint)
            {
                // The setpoint read from the device, pushed into the load current limits, is
                // written back, so the station keeps its current value instead of falling back to
                // another one.
                WriteChargingCurrentSetpoint(currentSetpoint);
            }
        }
        finally
        {
            _runAvailabilityCheck = false;
        }
    }

    /// <summary>
    /// Read the modbus register values.
    /// </summary>
    /// <param name="register">The requested modbus register.</param>
    /// <param name="len">The number of requested modbus register.</param>
    /// <param name="onReadExceptionCallback"> Called by error on read data block.</param>
    /// <returns>A <see cref="ushort" /> array of read modbus registers</returns>
    private ushort[]? ReadHoldingRegisters(ushort register, ushort len, OnReadException? onReadExceptionCallback)
    {
        try
        {
            var result = modbusMaster!.ReadHoldingRegisters((byte) ClientId, register, len);

            // A null or short reply counts as a read failure. It goes through the same callback
            // path as a transport error and the caller gets null.
            if (result is not {Length: var count} || count != len)
            {
                throw new InvalidResponseLengthException((uint?) len, (uint?) result?.Length);
            }

            // A successful read clears any earlier read error recorded for this register.
            ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Read, FunctionSpecificErrors.NoError, register);

            return result;
        }catch (Exception e)
        {
            onReadExceptionCallback?.Invoke(register, e);
            return null;
        }
    }

    /// <summary>
    /// Write a modbus register.
    /// </summary>
    /// <param name="register">The modbus register.</param>
    /// <param name="value">The new value for this modbus register</param>
    /// <param name="forceAnNoError">True to suppress error logging and error reporting on a failed write.</param>
    private bool WriteRegister(ushort register, ushort value, bool forceAnNoError = false)
    {
        // Writes pass while connected or while an availability check is running. Otherwise nothing
        // is sent and false is returned.
        if (!(Connected || _runAvailabilityCheck))
        {
            Logger.Error($"Ignoring write to register {register}, because we are not connected.");
            return false;
        }

        try
        {
            modbusMaster!.WriteSingleRegister((byte)ClientId, register, value);
        }
        catch (TimeoutException)
        {
            // With forceAnNoError a failed write only returns false. No log is written, no
            // connection error is raised and no error is set.
            if (!forceAnNoError)
            {
                Logger.Error($"Timeout writing register {register}");
                ConnectionErrorOccurred();
            }
            return false;
        }
        catch (Exception e)
        {
            if (!forceAnNoError)
            {
                Logger.Error($"Can't write register {register}: {e}");
                ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Write, FunctionSpecificErrors.Communication, register);
            }
            return false;
        }

        // A successful write clears any earlier write error for this register.
        ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Write, FunctionSpecificErrors.NoError, register);

        return true;
    }

    /// <summary>
    /// Write a modbus register.
    /// </summary>
    /// <param name="register">The modbus register.</param>
    /// <param name="values">The new values for modbus registers</param>
    private bool WriteMultipleRegisters(ushort register, ushort[] values)
    {
        if (!(Connected || _runAvailabilityCheck))
        {
            Logger.Error($"Ignoring write to register {register}, because we are not connected.");
            return false;
        }

        try
        {
            modbusMaster!.WriteMultipleRegisters((byte)ClientId, register, values);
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
            ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Write, FunctionSpecificErrors.Communication, register);

            return false;
        }

        ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Write, FunctionSpecificErrors.NoError, register);
        return true;
    }

    #region Polling

    /// <inheritdoc />
    protected override void SetupPolling()
    {
        // The heartbeat is added with priority, so the 5 s writes stay well inside the 30 s
        // fail-safe window even when the other jobs are queued.
        _scheduler!.AddPrio(WriteMasterHeartbeat, TimeSpan.FromSeconds(5));
        _scheduler.Add(ReadInterruptionState, TimeSpan.FromSeconds(1));
        // Each job is scheduled only if a matching event has a subscriber at the time SetupPolling
        // runs. Handlers added later get no polling.
        if (FirmwareVersionChanged != null)
        {
            _scheduler.Add(ReadFirmwareVersion, TimeSpan.FromSeconds(20));
        }
        if (SerialNumberChanged != null)
        {
            _scheduler.Add(ReadSerialNumber, TimeSpan.FromSeconds(20));
        }
        if (FaultStateChanged != null)
        {
            _scheduler.Add(ReadFaultRegisters, TimeSpan.FromSeconds(5));
        }
        //read status
        if (StatusChanged is not null || CarConnectionChanged is not null || ChargingStateChanged is not null)
        {
            _scheduler.Add(ReadChargePointStatus, TimeSpan.FromSeconds(1));
        }
        //read ChargingCurrent setpoint
        if (ChargingCurrentSetpointChanged is not null)
        {
            _scheduler.Add(ReadChargingCurrentSetpoint, TimeSpan.FromSeconds(5));
        }
        //read currents
        if (ChargingCurrentSumChanged is not null
            || ChargingCurrentL1Changed is not null
            || ChargingCurrentL2Changed is not null
            || ChargingCurrentL3Changed is not null
            || ChargingCurrentHighestPhaseValueChanged is not null)
        {
            _scheduler.Add(ReadCurrentRegisters, TimeSpan.FromSeconds(5));
        }
        //read power
        if (ChargingPowerL1Changed is not null
            || ChargingPowerL2Changed is not null
            || ChargingPowerL3Changed is not null
            || ChargingPowerSumChanged is not null)
        {
            _scheduler.Add(ReadPowerRegisters, TimeSpan.FromSeconds(5));
        }
        //read energy
        if (EnergyConsumptionTotalChanged is not null
            || LastChargingDurationChanged is not null)
        {
            _scheduler.Add(ReadEnergyRegisters, TimeSpan.FromSeconds(5));
        }

        if (NumberOfPhasesChanged is not null)
        {
            _scheduler.Add(ReadSwitchingRegisters, TimeSpan.FromSeconds(5));
        }
    }

    /// <summary>
    /// Start polling process
    /// </summary>
    public override void StartPolling()
    {
        Logger.Debug("Start polling");
        _scheduler!.Start();
    }

    /// <summary>
    /// Stop polling process
    /// </summary>
    public override void StopPolling()
    {
        Logger.Debug("Stop polling");
        _scheduler?.Stop();
    }

    /// <summary>
    /// Logging read data block errors.
    /// </summary>
    /// <param name="register">The modbus register which causes this exception.</param>
    /// <param name="ex">The exception object</param>
    private void HandleReadException(ushort register, Exception ex)
    {
        // A timeout is treated as a lost connection. Any other exception is recorded as a read
        // access error on the register.
        if (ex is TimeoutException)
        {
            Logger.Error($"Timeout reading register {register}");
            ConnectionErrorOccurred();
        }
        else
        {
            Logger.Error($"Can't read register {register}: {ex.Message}");
            ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Read, FunctionSpecificErrors.Communication, register);
        }
    }

    /// <summary>
    /// Writes a magic number to master heartbeat register (3328 / 0x0D00).
    /// If charger is running more than 30s without this function it goes into fail-safe mode and will ignore read and write commands.
    /// </summary>
    private void WriteMasterHeartbeat()
    {
        //magic number -> 21930 -> 0x55AA
        if (!WriteMultipleRegisters(0x0D00, new ushort[] { 0x55AA }))
        {
            Logger.Debug($"Can't write into Heartbeat Register {0x0D00:x8}");
        }
    }

    /// <summary>
    /// Parses the charge point status depending on the received modbus register.
    /// </summary>
    /// <param name="registerValue">State register read from charge point.</param>
    /// <returns>The new <see cref="ChargePointStatus"/>.</returns>
    private ChargePointStatus ParseChargePointStatus(ushort registerValue)
    {
        // The local interruption flag overrides the idle, plugged-in and charging states, but
        // startup, error and not-available states pass through unchanged.
        var hasInterrupted = Interruption == InterruptionState.Interrupted;

        return registerValue switch
        {
            0 => ChargePointStatus.Startup,
            1 => hasInterrupted ? ChargePointStatus.Interrupted : ChargePointStatus.Available,
            >= 2 and <= 4 => hasInterrupted ? ChargePointStatus.Interrupted : ChargePointStatus.PluggedIn,
            5 => hasInterrupted ? ChargePointStatus.Interrupted : ChargePointStatus.Charging,
            6 => ChargePointStatus.Error,
            7 => ChargePointStatus.NotAvailable,
            _ => LogIllegalState(registerValue)
        };

        ChargePointStatus LogIllegalState(ushort rv)
        {
            Logger.Error("Invalid state: " + rv.ToHexString());
            return ChargePointStatus.Illegal;
        }
    }

    /// <summary>
    /// Parses the charge point connection status, depending on the received modbus register.
    /// </summary>
    /// <param name="registerValue">State register read from charge point.</param>
    /// <param name="carConnection">The new <see cref="CarConnection"/>.</param>
    /// <returns>The decode status.</returns>
    private bool ParseCarConnected(ushort registerValue, out CarConnection carConnection)
    {
        var ret = registerValue switch
        {
            0 or 1 => CarConnection.Disconnected,
            >= 2 and <= 5 => CarConnection.Connected,
            6 or 7 => CarConnection.Unknown,
            _ => CarConnection.Unknown
        };

        carConnection = ret;
        // Values 6 and 7 count as a successful parse even though they map to Unknown. Any value
        // above 7 is a parse error. Unknown is never forwarded as a car connection event.
        return ret != CarConnection.Unknown || registerValue is 6 or 7;
    }

    /// <summary>
    /// Read charge point this connection and operation status (256 / 0x0100).
    /// </summary>
    private void ReadChargePointStatus()
    {
        var ret = ReadHoldingRegisters(0x100, 0x01, HandleReadException);
        if (ret == null)
        {
            return;
        }

        var status = ParseChargePointStatus(ret[0]);
        if (ParseCarConnected(ret[0], out var carConnection))
        {
            if (carConnection != CarConnection.Unknown)
            {
                OnCarConnectionChanged(new CarConnectionEventArgs(carConnection));
            }
            ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Parse, FunctionSpecificErrors.NoError, 0x100);
        }
        else
        {
            ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Parse, FunctionSpecificErrors.ValueOutOfRange, 0x100);
        }

        // This relies on the ChargePointStatus ordering: every status from PluggedIn up to, but
        // not including, Interrupted counts as working.
        var charging = status is >= ChargePointStatus.PluggedIn and < ChargePointStatus.Interrupted;

        OnStatusChanged(new StatusEventArgs(status));
        OnChargingStateChanged(new OperatingStateEventArgs(charging ? OperatingState.Started : OperatingState.Stopped));

        if (status == ChargePointStatus.Error)
        {
            ErrorHandlerDelegates.SetError(FunctionUnspecificErrors.ComponentSpecificError);
        }
        else
        {
            ErrorHandlerDelegates.UnsetError(FunctionUnspecificErrors.ComponentSpecificError);
        }
    }

    /// <summary>
    /// Read charging station fault states (3584 / 0x0E00)
    /// </summary>
    private void ReadFaultRegisters()
    {
        var ret = ReadHoldingRegisters(0x0E00, 0x01, HandleReadException);
        if (ret == null)
        {
            return;
        }

        OnFaultStateChanged(new FaultStateEventArgs(new FaultState(ret[0], default, default, default)));
    }

    /// <summary>
    /// Read the firmware version (1 - 8) and raises the corresponding event
    /// </summary>
    private void ReadFirmwareVersion()
    {
        var result = ReadHoldingRegisters(0x0001, 0x08, HandleReadException);
        if (result is null)
        {
            return;
        }

        // The helper returns null if the first register is empty or unreadable, so "-" is used
        // instead. Dots are removed and the result is capped at 14 characters.
        var str = FromRegistryValueToAsciiString(result) ?? "-";
        var fmStr = str?.Replace(".", String.Empty);
        if (fmStr!.Length > 14)
        {
            fmStr = fmStr.Substring(0, 14);
        }

        OnFirmwareVersionChanged(new FirmwareVersionEventArgs(new FirmwareVersion(fmStr!)));
    }

    /// <summary>
    /// Read the serial number (19 - 26) and raises the corresponding event.
    /// </summary>
    private void ReadSerialNumber()
    {
        // Devices below protocol 1.0.2 have no serial number registers. They always report "-"
        // without a read.
        var str = "-";

        if (_modbusProtocolVersion >= (ushort) KnownProtocolVersion.V102)
        {
            const int startAddressSerialNumber = 0x0013;
            const int numberOfRegistersForSerialNumber = 0x08;

            var result = ReadHoldingRegisters(
                startAddressSerialNumber,
                numberOfRegistersForSerialNumber,
                HandleReadException
            );

            if (result is null)
            {
                return;
            }

            str = FromRegistryValueToAsciiString(result);

            if (string.IsNullOrEmpty(str))
            {
                str = "-";
            }
            else if (str.Length > 5)
            {
                // Only the last five characters are kept, e.g. "AB1234567" becomes "34567".
                str = str.Substring(str.Length - 5);
            }
        }

        OnSerialNumberChanged(new SerialNumberEventArgs(str));
    }

    /// <summary>
    /// Reads the value from the registry containing the information about the pause duration.
    /// </summary>
    private TimeSpan? ReadPhaseSwitchingPause()
    {
        const int registerPhaseSwitchingPause = 0x0314;

        var result = ReadHoldingRegisters(
            registerPhaseSwitchingPause,
            1,
            HandleReadException
        );

        if (result is null)
        {
            return null;
        }

        // 20 * 60 = 1200 s. Larger pause values are treated as a parse error, so the detector
        // timeout is never derived from them.
        const ushort maximumPresentableValue = 20 * 60;

        if (result[0] > maximumPresentableValue)
        {
            Logger.Error($"Can't parse register {registerPhaseSwitchingPause}: {result[0]} is over {maximumPresentableValue}s");
            ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Parse, FunctionSpecificErrors.ValueOutOfRange, registerPhaseSwitchingPause);
            return null;
        }

        ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Parse, FunctionSpecificErrors.NoError, registerPhaseSwitchingPause);
        var timeInSeconds = result[0];
        return TimeSpan.FromSeconds(timeInSeconds);
    }

    /// <summary>
    /// Reads the value from the registry containing the information about the number of phases in which the charging device is currently operating.
    /// </summary>
    private SelectablePhases? ReadCurrentPhaseConfig()
    {
        const int registerActuallyPhaseConfig = 0x0D04;

        var result = ReadHoldingRegisters(
            registerActuallyPhaseConfig,
            1,
            HandleReadException
        );

        // Only 0 means three phases. Every other register value is read as one phase.
        return result is null ?
            null
            : result[0] switch
            {
                0 => SelectablePhases.P3,
                _ => SelectablePhases.P1
            };
    }

    /// <summary>
    /// Reads the value from the register containing the configured desired charging current.
    /// </summary>
    private UnitValues.CurrentValue? ReadChargingCurrentSetpointRegister()
    {
        var sp = ReadHoldingRegisters(CurrentMaxHoldingRegister, 2, HandleReadException);
        if (sp is not { } values)
        {
            return null;
        }

        CurrentValue currentValue = new Ampere(values.FromRegistryValueToFloat());

        // If the device holds a value outside LoadCurrentLimits, the clamped value is written
        // immediately and returned and reported in place of the device value.
        if (LoadCurrentLimits.PushIntoLimits(ref currentValue))
        {
            Logger.Info($"Enforcing CurrentSetpoint to ETS ChargeCurrent limit {currentValue}.");
            WriteChargingCurrentSetpoint(currentValue);
        }

        return currentValue;
    }

    /// <summary>
    /// Read ChargingCurrent setpoint (770/771)
    /// </summary>
    private void ReadChargingCurrentSetpoint()
    {
        var current = ReadChargingCurrentSetpointRegister();
        if (current is null)
        {
            return;
        }

        OnChargingCurrentSetpointChanged(this, new CurrentEventArgs(current));
    }

    /// <summary>
    /// Read InterruptionState.
    /// </summary>
    private void ReadInterruptionState()
    {
        var r = ReadHoldingRegisters(ChargingReleaseRegister, 1, HandleReadException);

        if (r == null)
        {
            return;
        }

        // Any value other than 1 is treated as interrupted, so an unexpected register value stops
        // charging rather than allowing it.
        var newRegisterChargingReleaseValue = r[0] == 1
            ? InterruptionState.Continued
            : InterruptionState.Interrupted;

        //If we changed the register at this time to another value.
        bool? writeNewInterruptionState = null;

        // The locally held Interruption state wins over the device. If the register differs from
        // it, the local state is written back, while the event still reports the value read from
        // the device.
        switch (Interruption)
        {
            case InterruptionState.Interrupted:

                //The value has changed to Continued in the register.
                if (newRegisterChargingReleaseValue == InterruptionState.Continued)
                {
                    writeNewInterruptionState = true;
                }

                break;

            case InterruptionState.Continued:

                //The value has changed to Interrupted in the register.
                if (newRegisterChargingReleaseValue == InterruptionState.Interrupted)
                {
                    writeNewInterruptionState = false;
                }

                break;
        }

        //One faulty behaviour occurs. Overriding the value on the chargepoint.
        if (writeNewInterruptionState != null)
        {
            if (WriteInterruptionState(writeNewInterruptionState.Value))
            {
                Logger.Info($"Ignore new interruption state {newRegisterChargingReleaseValue} and set it to {writeNewInterruptionState.Value}.");
            }
            else
            {
                Logger.Error($"Can't set interrupt state to {writeNewInterruptionState.Value}.");
            }
        }

        OnInterruptionStateChanged(new InterruptionStateEventArgs(newRegisterChargingReleaseValue));
    }

    /// <summary>
    /// Read currents registers and raises the corresponding events.
    /// </summary>
    private void ReadCurrentRegisters()
    {
        var r = ReadHoldingRegisters(0x0500, 0x06, HandleReadException);
        if (r == null)
        {
            return;
        }

        // Each phase current is a float spread over two consecutive registers, L1 at 0x0500/0x0501
        // through L3 at 0x0504/0x0505. The aggregator derives the sum and the highest phase from
        // these.
        CurrentPowerAggregatorThreePhases cp = new()
        {
            CurrentL1 = new Ampere(new[] { r[0 + 0x00], r[0 + 0x01] }.FromRegistryValueToFloat()),
            CurrentL2 = new Ampere(new[] { r[0 + 0x02], r[0 + 0x03] }.FromRegistryValueToFloat()),
            CurrentL3 = new Ampere(new[] { r[0 + 0x04], r[0 + 0x05] }.FromRegistryValueToFloat())
        };

        OnChargingCurrentHighestPhaseValueChanged(new CurrentEventArgs(cp.CurrentHighestPhase));
        OnChargingCurrentL1Changed(new CurrentEventArgs(cp.CurrentL1));
        OnChargingCurrentL2Changed(new CurrentEventArgs(cp.CurrentL2));
        OnChargingCurrentL3Changed(new CurrentEventArgs(cp.CurrentL3));
        OnChargingCurrentSumChanged(new CurrentEventArgs(cp.CurrentSum));
    }

    /// <summary>
    /// Read power registers and raises the corresponding events.
    /// </summary>
    private void ReadPowerRegisters()
    {
        var r = ReadHoldingRegisters(0x050C, 0x08, HandleReadException);
        if (r == null)
        {
            return;
        }

        // The four floats, L1 to L3 and the total, use two registers each and start at 0x050C.
        CurrentPowerAggregatorThreePhases cp = new()
        {
            PowerL1 = new Watt(new[] { r[0 + 0x00], r[0 + 0x01] }.FromRegistryValueToFloat()),
            PowerL2 = new Watt(new[] { r[0 + 0x02], r[0 + 0x03] }.FromRegistryValueToFloat()),
            PowerL3 = new Watt(new[] { r[0 + 0x04], r[0 + 0x05] }.FromRegistryValueToFloat()),
            PowerSum = new Watt(new[] { r[0 + 0x06], r[0 + 0x07] }.FromRegistryValueToFloat())
        };

        OnChargingPowerL1Changed(new PowerEventArgs(cp.PowerL1));
        OnChargingPowerL2Changed(new PowerEventArgs(cp.PowerL2));
        OnChargingPowerL3Changed(new PowerEventArgs(cp.PowerL3));
        OnChargingPowerSumChanged(new PowerEventArgs(cp.PowerSum));
    }

    /// <summary>
    /// Read energy registers and raises the corresponding events.
    /// </summary>
    private void ReadEnergyRegisters()
    {
        const ushort registerStart = 0x0B02;
        const ushort valueCount = 4;

        var registerValues = ReadHoldingRegisters(registerStart, valueCount, HandleReadException);

        if (registerValues is null)
        {
            return;
        }

        //0x0B02 / 0x0B03 energy as float in kWh
        var energyConsumption = new KiloWattHour(new[] { registerValues[0], registerValues[1] }.FromRegistryValueToFloat());
        // Energy is not raised directly. The counter raises EnergyValueChanged, which this class
        // forwards as EnergyConsumptionTotalChanged.
        _energyCounter.SetEnergy(energyConsumption);

        //0x0B04 / 0x0B05 duration in s
        var timeSpan = TimeSpan.FromSeconds((uint) (registerValues[2] << 16 | registerValues[3]));
        OnLastChargingDurationChanged(new TimeSpanEventArgs(timeSpan));
    }

    #endregion Polling

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The scheduler is disposed only when this instance created it. An injected scheduler
            // belongs to the caller.
            if (_schedulerOwner)
            {
                _scheduler?.Dispose();
            }

            _energyCounter.EnergyValueChanged -= OnEnergyConsumptionTotalChanged;
            _phaseSwitchStateDetector.NumberOfPhasesChanged -= OnNumberOfPhasesChanged;
            modbusMaster = null;
        }

        base.Dispose(disposing);
    }

    /// <inheritdoc />
    public override event EventHandler<FaultStateEventArgs>? FaultStateChanged;

    /// <summary>
    /// Raises the charge point fault state changed event.
    /// </summary>
    /// <param name="e">Details about the fault states</param>
    private void OnFaultStateChanged(FaultStateEventArgs e)
    {
        FaultStateChanged?.Invoke(this, e);
    }

    /// <inheritdoc />
    public override event EventHandler<StatusEventArgs>? StatusChanged;

    /// <summary>
    /// Raises the charge point status changed event.
    /// </summary>
    /// <param name="args"></param>
    private void OnStatusChanged(StatusEventArgs args)
    {
        StatusChanged?.Invoke(this, args);
    }

    /// <inheritdoc />
    public override event EventHandler<CarConnectionEventArgs>? CarConnectionChanged;

    /// <summary>
    /// Raises the charge point car connection state changed event.
    /// </summary>
    /// <param name="args">Car connection state</param>
    private void OnCarConnectionChanged(CarConnectionEventArgs args)
    {
        CarConnectionChanged?.Invoke(this, args);
    }

    /// <inheritdoc />
    public override event EventHandler<OperatingStateEventArgs>? ChargingStateChanged;

    /// <summary>
    /// Raises the charge point charging state changed event.
    /// </summary>
    /// <param name="args"></param>
    private void OnChargingStateChanged(OperatingStateEventArgs args)
    {
        ChargingStateChanged?.Invoke(this, args);
    }

    /// <inheritdoc />
    public override event EventHandler<InterruptionStateEventArgs>? InterruptionStateChanged;

    /// <summary>
    /// Raises the charge point interruption state changed event.
    /// </summary>
    /// <param name="args">The new CP interruption state.</param>
    private void OnInterruptionStateChanged(InterruptionStateEventArgs args)
    {
        InterruptionStateChanged?.Invoke(this, args);
    }

    /// <inheritdoc />
    public override event EventHandler<CurrentEventArgs>? ChargingCurrentSetpointChanged;

    /// <summary>
    /// Raises the charge point charging current setpoint changed event.
    /// </summary>
    /// <param name="sender">The charge point.</param>
    /// <param name="args">The new current</param>
    private void OnChargingCurrentSetpointChanged(object sender, CurrentEventArgs args)
    {
        ChargingCurrentSetpointChanged?.Invoke(sender, args);
    }

    /// <inheritdoc />
    public event EventHandler<CurrentEventArgs>? ChargingCurrentSumChanged;

    /// <summary>
    /// Raises the charge point charging current L1 + L2 + L3 changed event.
    /// </summary>
    /// <param name="args">The new current sum</param>
    private void OnChargingCurrentSumChanged(CurrentEventArgs args)
    {
        ChargingCurrentSumChanged?.Invoke(this, args);
    }

    /// <inheritdoc />
    public event EventHandler<CurrentEventArgs>? ChargingCurrentHighestPhaseValueChanged;

    /// <summary>
    /// Raises the charge point charging current changed event on highest phase.
    /// </summary>
    /// <param name="args">The new charging current on highest phase (max Current of L1, L2 and L3).</param>
    private void OnChargingCurrentHighestPhaseValueChanged(CurrentEventArgs args)
    {
        ChargingCurrentHighestPhaseValueChanged?.Invoke(this, args);
    }

    /// <inheritdoc />
    public event EventHandler<CurrentEventArgs>? ChargingCurrentL1Changed;

    /// <summary>
    /// Raises the charge point charging current changed event on phase L1.
    /// </summary>
    /// <param name="args">The new current on L1.</param>
    private void OnChargingCurrentL1Changed(CurrentEventArgs args)
    {
        ChargingCurrentL1Changed?.Invoke(this, args);
    }

    /// <inheritdoc />
    public event EventHandler<CurrentEventArgs>? ChargingCurrentL2Changed;

    /// <summary>
    /// Raises the charge point charging current changed event on phase L2.
    /// </summary>
    /// <param name="args">The new current on L2.</param>
    private void OnChargingCurrentL2Changed(CurrentEventArgs args)
    {
        ChargingCurrentL2Changed?.Invoke(this, args);
    }

    /// <inheritdoc />
    public event EventHandler<CurrentEventArgs>? ChargingCurrentL3Changed;

    /// <summary>
    /// Raises the charge point charging current changed event on phase L3.
    /// </summary>
    /// <param name="args">The new current on L3.</param>
    private void OnChargingCurrentL3Changed(CurrentEventArgs args)
    {
        ChargingCurrentL3Changed?.Invoke(this, args);
    }

    /// <inheritdoc />
    public event EventHandler<PowerEventArgs>? ChargingPowerSumChanged;

    /// <summary>
    /// Raises the charge point charging power changed event.
    /// </summary>
    /// <param name="args">The new power</param>
    private void OnChargingPowerSumChanged(PowerEventArgs args)
    {
        ChargingPowerSumChanged?.Invoke(this, args);
    }

    /// <inheritdoc />
    public event EventHandler<PowerEventArgs>? ChargingPowerL1Changed;

    /// <summary>
    /// Raises charge point charging power changed event on phase 1.
    /// </summary>
    /// <param name="args">The new charging power on phase 1.</param>
    private void OnChargingPowerL1Changed(PowerEventArgs args)
    {
        ChargingPowerL1Changed?.Invoke(this, args);
    }

    /// <inheritdoc />
    public event EventHandler<PowerEventArgs>? ChargingPowerL2Changed;

    /// <summary>
    /// Raises charge point charging power changed event on phase 2.
    /// </summary>
    /// <param name="args">The new charging power on phase 2.</param>
    private void OnChargingPowerL2Changed(PowerEventArgs args)
    {
        ChargingPowerL2Changed?.Invoke(this, args);
    }

    /// <inheritdoc />
    public event EventHandler<PowerEventArgs>? ChargingPowerL3Changed;

    /// <summary>
    /// Raises charge point charging power changed event on phase 3.
    /// </summary>
    /// <param name="args">The new charging power on phase 3.</param>
    private void OnChargingPowerL3Changed(PowerEventArgs args)
    {
        ChargingPowerL3Changed?.Invoke(this, args);
    }

    /// <inheritdoc />
    public event EventHandler<EnergyEventArgs>? EnergyConsumptionTotalChanged;

    /// <inheritdoc />
    public event EventHandler<ElectricMeterErrorEventArgs>? ElectricMeterErrorChanged
    {
        // This meter does not provide error events. Subscribing or unsubscribing throws.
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

    /// <inheritdoc />
    public void SetEnergyConsumptionTotal(EnergyValue value)
    {
        // Setting the counter may itself raise EnergyConsumptionTotalChanged through the forwarded
        // handler.
        _energyCounter.Value = value;
    }

    /// <summary>
    /// Raises the charge point energy consumption changed event.
    /// </summary>
    /// <param name="sender">The charge point.</param>
    /// <param name="args">The new kWh reading.</param>
    private void OnEnergyConsumptionTotalChanged(object? sender, EnergyEventArgs args)
    {
        EnergyConsumptionTotalChanged?.Invoke(this, args);
    }

    /// <inheritdoc />
    public override event EventHandler<SerialNumberEventArgs>? SerialNumberChanged;

    /// <summary>
    /// Raises the charge point serial number changed event.
    /// </summary>
    /// <param name="args"></param>
    private void OnSerialNumberChanged(SerialNumberEventArgs args)
    {
        SerialNumberChanged?.Invoke(this, args);
    }

    /// <inheritdoc />
    public override event EventHandler<FirmwareVersionEventArgs>? FirmwareVersionChanged;

    /// <summary>
    /// Raises the charge point firmware version changed event.
    /// </summary>
    /// <param name="e"></param>
    private void OnFirmwareVersionChanged(FirmwareVersionEventArgs e)
    {
        FirmwareVersionChanged?.Invoke(this, e);
    }

    /// <inheritdoc />
    public override event EventHandler<TimeSpanEventArgs>? LastChargingDurationChanged;

    /// <summary>
    /// Raises the charge point last charging duration changed event.
    /// </summary>
    /// <param name="e"></param>
    private void OnLastChargingDurationChanged(TimeSpanEventArgs e)
    {
        LastChargingDurationChanged?.Invoke(this, e);
    }

    /// <inheritdoc />
    public override event EventHandler<NumberOfSelectablePhasesEventArgs>? NumberOfPhasesChanged;

    /// <summary>
    /// Raises the charge point number of selectable phases changed event.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnNumberOfPhasesChanged(object? sender, NumberOfSelectablePhasesEventArgs e)
    {
        NumberOfPhasesChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Writes the desired current setpoint to the charging station.
    /// </summary>
    private void WriteChargingCurrentSetpoint(UnitValues.CurrentValue val)
    {
        Logger.Info("Set new ChargingCurrent to " + val.ToAmpereString());

        // The setpoint is sent as a 32-bit value split across two registers, 770 and 771, matching
        // the two-register read of the same address.
        var registerValue = Helper.ConvertTo32BitRegisterValue(val.AsAmpere);

        if (!WriteMultipleRegisters(CurrentMaxHoldingRegister, registerValue))
        {
            Logger.Error("Can't set ChargingCurrent");
        }
    }

    /// <inheritdoc />
    public override async Task SetChargingCurrentSetpoint(UnitValues.CurrentValue setpoint)
    {
        // All writes go through the polling scheduler, so they never overlap a poll on the shared
        // serial link. Without a scheduler the call completes and does nothing.
        await (_scheduler?.DoOnce(() =>
        {
            // NaN or a value outside LoadCurrentLimits is rejected with a ValueOutOfRange error
            // and nothing is sent. Clamping happens only when a device value is read back.
            if (setpoint.IsNaN || setpoint < LoadCurrentLimits.Min || setpoint > LoadCurrentLimits.Max)
            {
                Logger.Error($"ChargingCurrent out of range {LoadCurrentLimits}");
                ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Write, FunctionSpecificErrors.ValueOutOfRange, CurrentMaxHoldingRegister);
                return;
            }

            WriteChargingCurrentSetpoint(setpoint);
        }) ?? Task.CompletedTask);
    }

    /// <inheritdoc />
    public override async Task SwitchInterruptionState(InterruptionState state)
    {
        await (_scheduler?.DoOnce(() =>
        {
            // While disconnected only the local state is set. The next ReadInterruptionState after
            // reconnecting then pushes it to the device.
            if (!Connected)
            {
                Logger.Error($"Can't write interruption, chargepoint is not connected, internal state set to {state}");
                //no error handling here, because we print out after every not connected issue a message.
                Interruption = state;
                return;
            }

            if (state.Equals(InterruptionState.Interrupted))
            {
                if (WriteInterruptionState(true))
                {
                    Interruption = InterruptionState.Interrupted;
                }
                else
                {
                    Logger.Error("Can't enable interruption");
                }
            }
            else
            {
                if (WriteInterruptionState(false))
                {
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
    /// Writes the value to charging release register, if:
    /// - connected or
    /// - check availability is running.
    /// </summary>
    /// <param name="activateInterruption">Indicates whether the interruption needs to be activated or not.</param>
    /// <returns>False, when the write fails, otherwise returns true.</returns>
    private bool WriteInterruptionState(bool activateInterruption)
    {
        // The charging release register is inverted: 0 interrupts charging and 1 allows it.
        var registerValue = (ushort) (activateInterruption ? 0 : 1);

        if (!WriteRegister(ChargingReleaseRegister, registerValue))
        {
            Logger.Error("Can't write interruption");
            return false;
        }

        return true;
    }

    /// <inheritdoc />
    public override async Task SwitchNumberOfPhases(SelectablePhases phases)
    {
        // When phase switching is disabled, the request is silently ignored.
        if (!_phaseSwitchingIsEnabled)
        {
            return;
        }

        // Undefined enum values are rejected before anything is written. Valid values map to the
        // register encoding 0 for three phases and 1 for one phase.
        if (!Enum.IsDefined(phases))
        {
            throw new ArgumentOutOfRangeException(nameof(phases), phases, "Number of phases must either be 1 or 3");
        }

        var encodedValue = phases switch
        {
            SelectablePhases.P3 => 0,
            SelectablePhases.P1 or _ => 1
        };

        await (_scheduler?.DoOnce(() =>
        {
            if (!WriteRegister(RequestedPhasesRegister, (ushort) encodedValue))
            {
                Logger.Error($"Can't switch number of phases to {phases:G}");
                return;
            }

            Logger.Info($"Switch number of phases to {phases:G}");

            // The detector is told about the switch only after the write succeeds, so a failed
            // write leaves its state unchanged.
            _phaseSwitchStateDetector.SwitchNumberOfPhases(phases == SelectablePhases.P1
                ? SelectablePhasesState.SwitchingToP1
                : SelectablePhasesState.SwitchingToP3);
        }) ?? Task.CompletedTask);
    }

    /// <summary>
    /// Reads the value from the register containing the cable state.
    /// </summary>
    private void ReadSwitchingRegisters()
    {
        // The detector is advanced on every poll tick before the read, so a failed or unparsable
        // read still counts toward its timeout.
        _phaseSwitchStateDetector.Increment();

        const int registerCableState = 0x108; //cable state
        var result = ReadHoldingRegisters(
            registerCableState,
            1,
            HandleReadException
        );

        if (result is null)
        {
            return;
        }

        // Only values defined in CpState reach the detector; anything else is reported as a parse
        // error and the detector keeps its previous state, though its counter was already
        // incremented above.
        if (!Enum.IsDefined(typeof(CpState), result[0]))
        {
            Logger.Error($"Can't parse the cpState \"{result[0]}\".");
            ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Parse, FunctionSpecificErrors.ValueOutOfRange, registerCableState);
            return;
        }

        ErrorHandlerDelegates.SetError(ErrorToOperationRelationship.Parse, FunctionSpecificErrors.NoError, registerCableState);
        _phaseSwitchStateDetector.ParseCpState((CpState) result[0]);
    }

    /// <summary>
    /// Converts a modbus holding register data to a <see cref="string"/>.
    /// </summary>
    /// <param name="registerValue">Array of ushort modbus registers</param>
    /// <returns>null if this is not a valid ascii string, otherwise the decode modbus register value.</returns>
    private string? FromRegistryValueToAsciiString(ushort[]? registerValue)
    {
        // Decoding stops at the first 0x0000 or 0xFFFF word, or at the first byte outside
        // printable ASCII, and keeps the characters read so far. If nothing was read, the result
        // is null.
        if (registerValue?.Length == 0)
        {
            return null;
        }

        var newString = new StringBuilder();

        foreach (var r in registerValue!)
        {
            if (r is 0 or 0xFFFF)
            {
                break;
            }

            // Each register holds two characters with the high byte first, e.g. 0x4142 gives "AB".
            var hchar = (byte)((r >> 8) & 0xFF);

            //Out of char range
            if (hchar < 0x20 || hchar > 0x7F)
            {
                break;
            }

            var lchar = (byte)(r & 0xFF);

            //Out of char range
            if (lchar < 0x20 || lchar > 0x7F)
            {
                break;
            }

            newString.Append(Encoding.ASCII.GetChars(new[] { hchar, lchar }));
        }

        return newString.Length <= 0
            ? null
            : newString.ToString();
    }
}

/*
 * Drives a charge point over Modbus TCP and also exposes it as an electric meter. A scheduler
 * polls input and holding registers, turns the raw words into status, current, power, energy and
 * identity values, and raises an event for each. Register access needs the master that
 * ReInitIpConnections creates. CheckComponentAvailability probes the firmware registers and loads
 * the allow flag, and SetupPolling registers only the jobs whose events have handlers. Setpoint
 * and interruption commands run as one-off jobs on the same scheduler. Read and write failures are
 * split into connection problems, passed to ConnectionErrorOccurred, and communication errors
 * recorded per register.
 */
using error = ErrorHandler.Errors.ChargePointCore;
using log4net;
using HardwareComponents.Exceptions;
using EM = ErrorHandler.ErrorToOperationRelationship;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Schedulers;
using UnitValues;
using HardwareComponents.Events.ChargePoints;
using static HardwareComponents.Extensions.ConverterExtensions;
using HardwareComponents.Events.ElectricMeters;
using HardwareComponentsShared.Events;
using HardwareComponentsShared.DataTypes;
using ModbusCommunicationManager.Settings;
using System.Net;
using System.Threading.Tasks;
using Timers;
using HardwareComponentsShared.Exceptions;

namespace HardwareComponents.ChargePoints.Implementations;

/// <summary>
/// Implements IElectricMeter next to the charge point base, so one polled device serves both roles.
/// </summary>
public class ChargePointGoeChargerGeminiFlex : ChargePointCore, Interfaces.ElectricMeters.IElectricMeter
{
    /// <summary>
    /// Start of two input registers. They are read both to check that the device answers and to get
    /// the firmware text.
    /// </summary>
    private const ushort INPUT_REGISTER_FIRMWARE_VERSION = 105;
    /// <summary>
    /// Holding register that acts as the charging permission. This class writes 1 to allow charging
    /// and 0 to interrupt it, and reads back 1 as allowed.
    /// </summary>
    private const ushort HOLDING_REGISTER_ALLOW = 200;

    /// <summary>
    /// Kept from the parameters so ReInitIpConnections can build a fresh endpoint from its address
    /// and port on every reconnect.
    /// </summary>
    private readonly IPEndPoint _ipEndPoint;
    private readonly IScheduler _scheduler;
    /// <summary>
    /// True when the constructor created the scheduler itself; Dispose disposes the scheduler only
    /// in that case and leaves an injected one to its owner.
    /// </summary>
    private readonly bool _schedulerOwner;

    /// <summary>
    /// Without an injected scheduler, a new one is created on the slot from the parameters, and
    /// this instance becomes its owner.
    /// </summary>
    public ChargePointGoeChargerGeminiFlex(ChargePointParameters p, IScheduler? scheduler = null, ITimer? connectingTimer = null) : base(p, connectingTimer)
    {
        _ipEndPoint = p.EndPoint;
        _scheduler = scheduler ?? new Scheduler(p.Slot.Slot);
        _schedulerOwner = scheduler == null;
    }

    protected override void CheckModbusConnection()
    {
        // nothing to do, because for TCP/IP there are no physical or data link layer
    }

    /// <summary>
    /// Drops any existing master first, so a reconnect never keeps the old connection, then creates
    /// a new one. Any creation failure is wrapped in ComponentNotReachableException with the
    /// original as inner exception, and a null result throws the same exception type.
    /// </summary>
    public override void ReInitIpConnections()
    {
        if (modbusMaster != null)
        {
            modbusMaster.Dispose();
            modbusMaster = null;
        }

        try
        {
            modbusMaster = modbusCommManager.CreateModbusIP(new ModbusIpSettings(new IPEndPoint(_ipEndPoint.Address, _ipEndPoint.Port)));
        }
        catch (Exception ex)
        {
            throw new ComponentNotReachableException("Connecting to charge point failed", ex);
        }

        if (modbusMaster == null)
            throw new ComponentNotReachableException("ModbusMaster instance is null");
    }

    /// <summary>
    /// Identifies the device by reading the two firmware registers, with failures routed to
    /// DebugLogReadException instead of HandleReadException. A null result, whether from a failed
    /// read, a missing master or a short reply, rejects the device. Otherwise the allow flag is
    /// loaded so the first status readings map correctly.
    /// </summary>
    public override void CheckComponentAvailability()
    {
        var firmwareRegistryValue = ReadInputRegisters(INPUT_REGISTER_FIRMWARE_VERSION, 2, DebugLogReadException);
        if (firmwareRegistryValue == null)
        {
            throw new ComponentNotIdentifiableException("Charge point not identifiable");
        }

        InitAllowState();
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the message test applies only to IOException: an
    /// IOException whose message mentions an unexpected byte count is not treated as a lost link.
    /// Connection-type failures call ConnectionErrorOccurred. Every other exception, including a
    /// NullReferenceException from a missing master, records a Communication read error against the
    /// register.
    /// </summary>
    private void HandleReadException(ushort register, Exception ex)
    {
        if (ex is InvalidOperationException || ex is TimeoutException || ex is IOException && !ex.Message.Contains("Unexpected byte count"))
        {
            Logger.Error($"Connection problem during read register {register}: {ex.Message}");
            ConnectionErrorOccurred();
        }
        else
        {
            Logger.Error($"Can't read {register}: {ex.Message}");
            ErrorHandlerDelegates.SetError(EM.Read, ErrorHandler.Errors.FunctionSpecificErrors.Communication, register);
        }
    }

    /// <summary>
    /// Returns exactly len registers or null. A null or short reply becomes
    /// InvalidResponseLengthException, so it reaches the same callback as transport errors. Success
    /// clears the read error for that register, and callers must check for null before indexing.
    /// </summary>
    protected ushort[]? ReadInputRegisters(ushort register, ushort len, OnReadException onReadExceptionCallback)
    {
        try
        {
            var result = modbusMaster.ReadInputRegisters((byte)ClientId, register, len);
            if (result?.Length != len)
            {
                throw new InvalidResponseLengthException(len, (uint?)result?.Length);
            }

            ErrorHandlerDelegates.SetError(EM.Read, ErrorHandler.Errors.FunctionSpecificErrors.NoError, register);
            return result;
        }
        catch (Exception ex)
        {
            onReadExceptionCallback.Invoke(register, ex);
            return null;
        }
    }

    /// <summary>
    /// Same contract as ReadInputRegisters but for holding registers; used for the allow flag and
    /// the current setpoint.
    /// </summary>
    protected ushort[]? ReadHoldingRegisters(ushort register, ushort len, OnReadException onReadExceptionCallback)
    {
        try
        {
            var result = modbusMaster.ReadHoldingRegisters((byte)ClientId, register, len);
            if (result?.Length != len)
            {
                throw new InvalidResponseLengthException(len, (uint?)result?.Length);
            }

            ErrorHandlerDelegates.SetError(EM.Read, ErrorHandler.Errors.FunctionSpecificErrors.NoError, register);
            return result;
        }
        catch (Exception ex)
        {
            onReadExceptionCallback.Invoke(register, ex);
            return null;
        }
    }

    /// <summary>
    /// Refuses to write while disconnected and returns false without touching the error state.
    /// Unlike reads, every IOException counts as a connection problem here. Returns true only after
    /// a successful write, which also clears the write error for the register.
    /// </summary>
    private bool WriteMultipleRegisters(ushort register, ushort[] value)
    {
        if (!Connected)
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
            if (ex is InvalidOperationException || ex is TimeoutException || ex is IOException)
            {
                Logger.Error($"Connection problem during write register {register}: {ex.Message}");
                ConnectionErrorOccurred();
            }
            else
            {
                Logger.Error($"Can't write register {register}: {ex.Message}");
                ErrorHandlerDelegates.SetError(EM.Write, ErrorHandler.Errors.FunctionSpecificErrors.Communication, register);
            }
            return false;
        }

        ErrorHandlerDelegates.SetError(EM.Write, ErrorHandler.Errors.FunctionSpecificErrors.NoError, register);
        return true;
    }

    /// <summary>
    /// Status and the allow flag are polled every second whatever the subscribers, because
    /// ParseChargePointStatus depends on the allow flag. Every other job is added only if its event
    /// already has a handler when this runs, so handlers attached later get no polled values from
    /// this setup.
    /// </summary>
    protected override void SetupPolling()
    {
        _scheduler.Add(ReadInterruptionState, TimeSpan.FromSeconds(1));
        _scheduler.Add(ReadChargePointStatus, TimeSpan.FromSeconds(1));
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

        if (ChargingCurrentSetpointChanged != null)
        {
            _scheduler.Add(ReadChargingCurrentSetpoint, TimeSpan.FromSeconds(5));
        }

        // One read covers all three phase currents, so any of these five events enables it.
        if (ChargingCurrentSumChanged != null || ChargingCurrentL1Changed != null || ChargingCurrentL2Changed != null || ChargingCurrentL3Changed != null || ChargingCurrentHighestPhaseValueChanged != null)
        {
            _scheduler.Add(ReadCurrentRegisters, TimeSpan.FromSeconds(5));
        }

        if (ChargingPowerL1Changed != null || ChargingPowerL2Changed != null || ChargingPowerL3Changed != null || ChargingPowerSumChanged != null)
        {
            _scheduler.Add(ReadPowerRegisters, TimeSpan.FromSeconds(5));
        }

        if (EnergyConsumptionTotalChanged != null)
        {
            _scheduler.Add(ReadEnergyConsumptionTotal, TimeSpan.FromSeconds(5));
        }
    }

    public override void StartPolling()
    {
        Logger.Debug("Start polling");
        _scheduler.Start();
    }

    public override void StopPolling()
    {
        Logger.Debug("Stop polling");
        _scheduler?.Stop();
    }

    /// <summary>
    /// Disposes the Modbus master in every case, but the scheduler only when this instance created
    /// it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (_schedulerOwner)
            {
                _scheduler?.Dispose();
            }
            modbusMaster?.Dispose();
            modbusMaster = null;
        }
        base.Dispose(disposing);
    }

    #region Configuration read methods

    /// <summary>
    /// A failed read publishes nothing. An empty decode is published as "-"; otherwise a "0" is
    /// appended to the decoded text before it is wrapped in FirmwareVersion.
    /// </summary>
    private void ReadFirmwareVersion()
    {
        var registryResult = ReadInputRegisters(INPUT_REGISTER_FIRMWARE_VERSION, 2, HandleReadException);
        if (registryResult == null)
        {
            Logger.Error("Can't read firmware version");
            return;
        }
        string? firmwareVersion = FromRegistryBigEndianValueToAsciiString(registryResult);
        if (string.IsNullOrEmpty(firmwareVersion))
        {
            firmwareVersion = "-";
        }
        else
        {
            firmwareVersion += "0";
        }
        OnFirmwareVersionChanged(new FirmwareVersionEventArgs(new FirmwareVersion(firmwareVersion)));
    }
    private void ReadSerialNumber()
    {
        // Six registers from 304 hold up to twelve ASCII characters. A failed read publishes
        // nothing, and a read that decodes to no text publishes "-".
        ushort register = 304;
        ushort receiveLength = 6 * 1;
        ushort[]? registryResult = ReadInputRegisters(register, receiveLength, HandleReadException);
        if (registryResult == null)
        {
            return;
        }
        string serialNumber = FromRegistryBigEndianValueToAsciiString(registryResult) ?? "-";
        OnSerialNumberChanged(new SerialNumberEventArgs(serialNumber));
    }

    #endregion

    #region live data read methods

    private void ReadFaultRegisters()
    {
        // Register 107 holds one fault code. Any nonzero value sets the component-specific error
        // and zero clears it. The code is published as the first FaultState field, with the other
        // three fields zero.
        var registryResult = ReadInputRegisters(107, 1, HandleReadException);
        if (registryResult == null)
        {
            return;
        }

        if (registryResult[0] > 0)
        {
            ErrorHandlerDelegates.SetError(error.FunctionUnspecificErrors.ComponentSpecificError);
        }
        else
        {
            ErrorHandlerDelegates.UnsetError(error.FunctionUnspecificErrors.ComponentSpecificError);
        }
        OnFaultStateChanged(new FaultStateEventArgs(new FaultState(registryResult[0], 0u, 0u, 0u)));
    }

    /// <summary>
    /// Reads the setpoint from holding register 211, where 0xFFFF becomes NaN.
    /// </summary>
    private void ReadChargingCurrentSetpoint()
    {
        var registryResult = ReadHoldingRegisters(211, 1, HandleReadException);
        if (registryResult == null)
        {
            return;
        }

        CurrentValue newSetpoint = new Ampere(FromRegistryToDouble(registryResult[0]));
        var setPoint = newSetpoint;
        // PushIntoLimits adjusts setPoint through the ref argument and returns true when it had
        // to. Only then is the adjusted value written back to the device. The event below is
        // raised with newSetpoint, the value read in this poll.
        if (LoadCurrentLimits.PushIntoLimits(ref setPoint))
        {
            Logger.Info($"Enforcing CurrentSetpoint to ETS ChargeCurrent limit {setPoint}.");
            WriteChargingCurrentSetpoint(setPoint);
        }
        
        OnChargingCurrentSetpointChanged(this, new CurrentEventArgs(newSetpoint));
    }

    /// <summary>
    /// Value 0 means error and 1 to 4 are normal states, but while the allow flag from register 200
    /// is off, every normal state is reported as Interrupted. Anything above 4 is logged in hex and
    /// returned as Illegal. For example, value 2 gives Charging when allowed and Interrupted when
    /// not.
    /// </summary>
    private ChargePointStatus ParseChargePointStatus(ushort registerValue)
    {
        switch (registerValue)
        {
            case 0: return ChargePointStatus.Error;
            case 1: return _allowRegisterActive ? ChargePointStatus.Available : ChargePointStatus.Interrupted;
            case 2: return _allowRegisterActive ? ChargePointStatus.Charging : ChargePointStatus.Interrupted;
            case 3:
            case 4: return _allowRegisterActive ? ChargePointStatus.PluggedIn : ChargePointStatus.Interrupted;
            default:
                Logger.Error($"Invalid state: {registerValue.ToHexString(false)}");
                return ChargePointStatus.Illegal;
        }
    }

    private void ReadChargePointStatus()
    {
        // Registers 100 and 101 are read in one request: the first is the charging state, and the
        // second is nonzero when a vehicle connection is reported.
        var registryResult = ReadInputRegisters(100, 2, HandleReadException);
        if (registryResult == null)
        {
            return;
        }

        var chargingStateValue = registryResult[0];
        var chargerConnectionValue = registryResult[1];

        var status = ParseChargePointStatus(chargingStateValue);
        OnStatusChanged(new StatusEventArgs(status));

        // A car counts as plugged in only if the connection register is nonzero and the status
        // falls in the PluggedIn to Interrupted range of the enum. This depends on the enum's
        // declaration order.
        var car = chargerConnectionValue == 0 || status < ChargePointStatus.PluggedIn || status > ChargePointStatus.Interrupted
            ? CarConnection.Disconnected
            : CarConnection.Connected;
        OnCarConnectionChanged(new CarConnectionEventArgs(car));

        // Charging means Charging or later in the enum but before Interrupted, so this also relies
        // on enum order.
        bool charging = status >= ChargePointStatus.Charging && status < ChargePointStatus.Interrupted;
        OnChargingStateChanged(new OperatingStateEventArgs(charging ? OperatingState.Started : OperatingState.Stopped));
    }

    /// <summary>
    /// Refreshes the allow flag from register 200, where 1 means allowed. If the local state says
    /// interrupted but the device reports allowed, 0 is written back to block charging again. In
    /// both cases the event carries the state derived from this read.
    /// </summary>
    private void ReadInterruptionState()
    {
        var registryResult = ReadHoldingRegisters(HOLDING_REGISTER_ALLOW, 1, HandleReadException);
        if (registryResult == null)
        {
            return;
        }

        _allowRegisterActive = registryResult[0] == 1;
        var state = _allowRegisterActive ? InterruptionState.Continued : InterruptionState.Interrupted;
        if (Interruption == InterruptionState.Interrupted && _allowRegisterActive)
        {
            if (WriteInterruptionState(true))
            {
                Logger.Info($"Ignore new state {state} on active interruption and reset interrupt state.");
            }
            else
            {
                Logger.Error("Can't reset interrupt state on active interruption.");
            }
        }
        OnInterruptionStateChanged(new InterruptionStateEventArgs(state));
    }

    /// <summary>
    /// Starts true, so status values map as allowed until the register has been read; a failed read
    /// keeps the previous value.
    /// </summary>
    private bool _allowRegisterActive = true;
    private void InitAllowState()
    {
        var registryResult = ReadHoldingRegisters(HOLDING_REGISTER_ALLOW, 1, HandleReadException);
        if (registryResult == null)
        {
            return;
        }
        _allowRegisterActive = registryResult[0] == 1;
    }

    /// <summary>
    /// Each phase takes two registers, low word first, and the combined count is divided by 10.
    /// Example: registers 160 and 0 give 160, so 16 A; a pair of 0xFFFF gives NaN.
    /// </summary>
    private Ampere[] ParseCurrentValues(ushort[] results)
    {
        double phase1 = FromRegistryToDouble(results[0], results[1]);
        double phase2 = FromRegistryToDouble(results[2], results[3]);
        double phase3 = FromRegistryToDouble(results[4], results[5]);

        var result =
            new[]
            {
                new Ampere(phase1 / 10),
                new Ampere(phase2 / 10),
                new Ampere(phase3 / 10),
            };
        return result;
    }
    /// <summary>
    /// Reads registers 114 to 119 for the three phases. The aggregator supplies CurrentHighestPhase
    /// and CurrentSum from the phase values before the events are raised.
    /// </summary>
    private void ReadCurrentRegisters()
    {
        var registryResult = ReadInputRegisters(114, 6, HandleReadException);
        if (registryResult == null)
        {
            return;
        }
        var currentValues = ParseCurrentValues(registryResult);
        var resultStructure = new CurrentPowerAggregatorThreePhases()
        {
            CurrentL1 = currentValues[0],
            CurrentL2 = currentValues[1],
            CurrentL3 = currentValues[2],
        };
        OnChargingCurrentHighestPhaseValueChanged(new CurrentEventArgs(resultStructure.CurrentHighestPhase));
        OnChargingCurrentL1Changed(new CurrentEventArgs(resultStructure.CurrentL1));
        OnChargingCurrentL2Changed(new CurrentEventArgs(resultStructure.CurrentL2));
        OnChargingCurrentL3Changed(new CurrentEventArgs(resultStructure.CurrentL3));
        OnChargingCurrentSumChanged(new CurrentEventArgs(resultStructure.CurrentSum));
    }

    /// <summary>
    /// Same two-register decoding and divide-by-10 scaling as the currents, producing a Watt value
    /// per phase.
    /// </summary>
    private PowerValue[] ParsePowerValues(ushort[] results)
    {
        double phase1 = FromRegistryToDouble(results[0], results[1]);
        double phase2 = FromRegistryToDouble(results[2], results[3]);
        double phase3 = FromRegistryToDouble(results[4], results[5]);

        var result =
            new PowerValue[]
            {
                new Watt(phase1 / 10),
                new Watt(phase2 / 10),
                new Watt(phase3 / 10),
            };
        return result;
    }

    /// <summary>
    /// Reads phase power from registers 146 to 151 and the total from 120 and 121. Both reads must
    /// succeed before any power event is raised, so a failed total read also suppresses the phase
    /// events.
    /// </summary>
    private void ReadPowerRegisters()
    {
        var registryResult = ReadInputRegisters(146, 6, HandleReadException);
        if (registryResult == null)
        {
            return;
        }
        var phasesResults = ParsePowerValues(registryResult);

        var powerSumRegistryResult = ReadInputRegisters(120, 2, HandleReadException);
        if (powerSumRegistryResult == null)
        {
            return;
        }

        var resultStructure = new CurrentPowerAggregatorThreePhases()
        {
            PowerL1 = phasesResults[0],
            PowerL2 = phasesResults[1],
            PowerL3 = phasesResults[2],
        };

        OnChargingPowerL1Changed(new PowerEventArgs(resultStructure.PowerL1));
        OnChargingPowerL2Changed(new PowerEventArgs(resultStructure.PowerL2));
        OnChargingPowerL3Changed(new PowerEventArgs(resultStructure.PowerL3));

        var powerSum = FromRegistryToDouble(powerSumRegistryResult[0], powerSumRegistryResult[1]);
        // The total is divided by 100, unlike the phases: raw 123400 gives 1234 W.
        resultStructure.PowerSum = new Watt(powerSum / 100);

        OnChargingPowerSumChanged(new PowerEventArgs(resultStructure.PowerSum));
    }

    private void ReadEnergyConsumptionTotal()
    {
        // Registers 128 and 129 form one count that is multiplied by 100: raw 57 gives 5700 Wh,
        // and a NaN marker stays NaN.
        var raws = ReadInputRegisters(128, 2, HandleReadException);
        if (raws == null)
        {
            Logger.Error("Can't read total energy consumption");
            return;
        }
        EnergyValue result = new WattHour(FromRegistryToDouble(raws[0], raws[1]) * 100);
        OnEnergyConsumptionTotalChanged(new EnergyEventArgs(result));
    }

    #endregion

    #region control methods

    /// <summary>
    /// Writes the rounded ampere value to holding register 211 without a range check of its own.
    /// Callers either adjust it through the load limits or check the 6 to 20 A range first.
    /// </summary>
    private void WriteChargingCurrentSetpoint(CurrentValue setpoint)
    {
        Logger.Info($"Set new ChargingCurrent to {setpoint.ToAmpereString()}");
        if (!WriteMultipleRegisters(211, new ushort[] { (ushort)setpoint.AsRoundedAmpere }))
        {
            Logger.Error("Can't set ChargingCurrent");
        }
    }

    /// <summary>
    /// Runs the range check and write as a one-off scheduler job and awaits it. NaN and values
    /// outside 6 to 20 A inclusive are rejected with a ValueOutOfRange write error on register 211,
    /// so 5.9 A is refused while 20 A is written.
    /// </summary>
    public override async Task SetChargingCurrentSetpoint(CurrentValue setpoint)
    {
        await (_scheduler?.DoOnce(() =>
        {
            if (setpoint.IsNaN || setpoint.AsAmpere < 6 || setpoint.AsAmpere > 20)
            {
                Logger.Error($"ChargingCurrent out of range (<6 or >20): {setpoint.ToAmpereString()}");
                ErrorHandlerDelegates.SetError(EM.Write, ErrorHandler.Errors.FunctionSpecificErrors.ValueOutOfRange, 211);
                return;
            }

            WriteChargingCurrentSetpoint(setpoint);
        }) ?? Task.CompletedTask);
    }
    /// <summary>
    /// Also runs as a scheduler job. While disconnected, only the internal Interruption value
    /// changes and nothing is sent to the device. When connected, the internal value is updated
    /// only after the write succeeds.
    /// </summary>
    public override async Task SwitchInterruptionState(InterruptionState state)
    {
        await (_scheduler?.DoOnce(() =>
        {
            if (!Connected)
            {
                Logger.Error($"Can't write interruption, chargepoint is not connected, internal state set to {state}");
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
    /// The register value is the inverse of the flag: activating an interruption writes 0 to the
    /// allow register, and lifting it writes 1.
    /// </summary>
    private bool WriteInterruptionState(bool activateInterruption)
    {
        var value = activateInterruption ? new ushort[] { 0 } : new ushort[] { 1 };
        if (!WriteMultipleRegisters(HOLDING_REGISTER_ALLOW, value))
        {
            Logger.Error("Can't write interruption");
            return false;
        }
        return true;
    }

    #endregion

    #region events


    public override event EventHandler<FaultStateEventArgs>? FaultStateChanged;

    public override event EventHandler<StatusEventArgs>? StatusChanged;

    public override event EventHandler<CarConnectionEventArgs>? CarConnectionChanged;

    public override event EventHandler<OperatingStateEventArgs>? ChargingStateChanged;

    public override event EventHandler<InterruptionStateEventArgs>? InterruptionStateChanged;

    public override event EventHandler<CurrentEventArgs>? ChargingCurrentSetpointChanged;

    public void SetEnergyConsumptionTotal(EnergyValue value)
    {
    }

    /// <summary>
    /// Meter-interface events, fed by the polled current, power and energy reads when they have
    /// subscribers at setup time.
    /// </summary>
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
    public override event EventHandler<SerialNumberEventArgs>? SerialNumberChanged;
    public override event EventHandler<FirmwareVersionEventArgs>? FirmwareVersionChanged;

    /// <summary>
    /// These meter error events have no backing: subscribing or unsubscribing throws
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

    #endregion

    #region invocation methods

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
    /// The sender argument is not used; subscribers always receive this instance as sender.
    /// </summary>
    private void OnChargingCurrentSetpointChanged(object sender, CurrentEventArgs args)
    {
        ChargingCurrentSetpointChanged?.Invoke(this, args);
    }

    private void OnEnergyConsumptionTotalChanged(EnergyEventArgs e)
    {
        EnergyConsumptionTotalChanged?.Invoke(this, e);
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

    protected virtual void OnSerialNumberChanged(SerialNumberEventArgs args)
    {
        SerialNumberChanged?.Invoke(this, args);
    }

    private void OnFirmwareVersionChanged(FirmwareVersionEventArgs e)
    {
        FirmwareVersionChanged?.Invoke(this, e);
    }

    #endregion

    #region transformation methods

    /// <summary>
    /// Reverses the register order, then takes each register's high byte before its low byte. It
    /// stops at the first register that is 0 or 0xFFFF, or that holds a byte outside 32 to 127.
    /// Example: registers 0x4344, 0x4142 are processed as 0x4142, 0x4344 and give ABCD. Returns
    /// null for empty input or when no character was collected.
    /// </summary>
    private string? FromRegistryBigEndianValueToAsciiString(ushort[] registerValue)
    {
        if (registerValue.Length == 0)
        {
            return null;
        }

        registerValue = registerValue.Reverse().ToArray();
        var textBuilder = new StringBuilder();
        foreach (var registerContent in registerValue)
        {
            if (registerContent is 0 or 0xFFFF)
            {
                break;
            }
            var firstByte = (byte)(registerContent >> 8);
            if (firstByte is < 32 or > 127)
            {
                break;
            }
            var secondByte = (byte)(registerContent & 0xFF);
            if (secondByte is < 32 or > 127)
            {
                break;
            }

            textBuilder.Append(Encoding.ASCII.GetChars(new byte[] { firstByte, secondByte }));
        }

        if (textBuilder.Length <= 0)
        {
            return null;
        }
        return textBuilder.ToString();
    }

    /// <summary>
    /// 0xFFFF is the not-available marker and becomes NaN; every other value passes through
    /// unchanged.
    /// </summary>
    private double FromRegistryToDouble(ushort result)
    {
        if (result == 0xFFFF)
            return double.NaN;
        return result;
    }

    /// <summary>
    /// Treats result1 as the high word and result0 as the low word. It returns NaN when the high
    /// word is 0xFFFF and the low word is 0xFFFF or has 0xFF as its high byte. The uint cast keeps
    /// values with the top bit set positive; for example, high 0x0001 and low 0x0010 give 65552.
    /// </summary>
    private double FromRegistryToDouble(ushort result0, ushort result1)
    {
        if (result1 == 0xFFFF)
        {
            if (result0 == 0xFFFF)
            {
                return double.NaN;
            }
            if (((result0 >> 8) & 0xFF) == 0xFF)
            {
                return double.NaN;
            }
        }

        return (uint)(result1 << 16 | result0);
    }

    #endregion
}

/*
 * Drives a wallbox charge point over Modbus TCP and also presents it as an electric meter. The
 * constructor wires a scheduler, a zero-current setpoint manager and a phase switcher.
 * ReInitIpConnections opens the Modbus master, and CheckComponentAvailability probes which
 * register layout the device speaks. SetupPolling then queues periodic reads only for events that
 * already have subscribers. Each read goes through ReadRegisters16/32, which turn failures into
 * null plus a callback that either flags a connection loss or records a register error. Setpoint
 * writes and phase or interruption switches all go through the setpoint manager, which calls back
 * into InitializeChargingCurrentSetpoint and SetHemsCurrentLimit.
 */
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponents.Interfaces.ElectricMeters;
using HardwareComponents.Events.ChargePoints;
using HardwareComponents.Events.ElectricMeters;
using HardwareComponentsShared.DataTypes;
using HardwareComponentsShared.Events;
using Schedulers;
using System;
using System.IO.Ports;
using System.Net;
using System.Threading.Tasks;
using Timers;
using HardwareComponents.Exceptions;
using HardwareComponentsShared.Exceptions;
using ModbusCommunicationManager;
using ModbusCommunicationManager.Settings;
using NModbus;
using UnitValues;

namespace HardwareComponents.ChargePoints.Implementations;

public class ChargePointBenderBase : ChargePointCore, IElectricMeter, IDisposable
{
    /// <summary>
    /// Kept so ReInitIpConnections can rebuild a fresh endpoint from the same address and port on
    /// every reconnect.
    /// </summary>
    private readonly IPEndPoint _ipEndPoint;
    /// <summary>
    /// True only when the constructor created the scheduler itself; Dispose uses it so an injected,
    /// shared scheduler is left running.
    /// </summary>
    private readonly bool _schedulerOwner;
    /// <summary>
    /// Owns the logic for mapping setpoints and interruptions onto register 1000; its
    /// setpoint-changed event is re-raised by this class as ChargingCurrentSetpointChanged.
    /// </summary>
    private readonly IChargingCurrentSetpointZeroCurrentManager _setpointZeroCurrentManager;
    protected readonly IScheduler _scheduler;
    /// <summary>
    /// Null until CheckComponentAvailability runs, and reset to null on every reconnect; readers
    /// compare against V14 only, so null behaves like V09.
    /// </summary>
    private ProtocolVersion? _modbusProtocolVersion;
    /// <summary>
    /// Handles phase switching and interruption; the charge point status and interruption events
    /// read its Interrupted flag.
    /// </summary>
    private readonly IExternalPhaseSwitcher _switcher;

    /// <summary>
    /// Every collaborator is optional; a missing scheduler, setpoint manager or phase switcher is
    /// built from the parameters, and the switcher is created after the scheduler because it
    /// receives it.
    /// </summary>
    public ChargePointBenderBase(ChargePointParameters p, IScheduler scheduler = null, ITimer connectingTimer = null,
        IChargingCurrentSetpointZeroCurrentManager setpointZeroCurrentManager = null,
        IExternalPhaseSwitcher phaseSwitcher = null)
        : base(p, connectingTimer)
    {
        _ipEndPoint = p.EndPoint;

        _scheduler = scheduler ?? new Scheduler(p.Slot.Slot);
        // Ownership is decided from the argument, not from _scheduler, because _scheduler is never
        // null after the line above.
        _schedulerOwner = scheduler == null;

        _setpointZeroCurrentManager =
            setpointZeroCurrentManager ?? new ChargingCurrentSetpointZeroCurrentManager(p.Slot, p.CurrentLimits);
        // The subscription lives as long as this instance; the handler re-raises the event with
        // this object as sender.
        _setpointZeroCurrentManager.ChargingCurrentSetpointChanged += OnChargingCurrentSetpointChanged;

        _switcher = phaseSwitcher ?? ExternalPhaseSwitcherCreator.Create(p, _scheduler);
    }

    /// <summary>
    /// V14 is chosen when register 716 answers, which enables the 32-bit energy register 218 and
    /// the duration register 718; V09 falls back to the register 200 triple and the BCD block's
    /// duration word.
    /// </summary>
    public enum ProtocolVersion
    {
        V09,

        V14
    }

    protected override void CheckModbusConnection()
    {
    }

    /// <summary>
    /// Drops any existing master and forgets the detected protocol version, so
    /// CheckComponentAvailability must run again after this.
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
            // A new IPEndPoint copy is passed rather than the stored field instance.
            modbusMaster = modbusCommManager.CreateModbusIP(
                new ModbusIpSettings(new IPEndPoint(_ipEndPoint.Address, _ipEndPoint.Port), false));
        }
        catch (Exception ex)
        {
            // Any failure while creating the master is wrapped so callers see one reachability
            // exception type.
            throw new ComponentNotReachableException("Connecting to charge point failed", ex);
        }

        if (modbusMaster == null)
            throw new ComponentNotReachableException("ModbusMaster instance is null");
    }

    /// <summary>
    /// Must run after ReInitIpConnections and before polling, since energy and session reads pick
    /// their registers from the version set here.
    /// </summary>
    public override void CheckComponentAvailability()
    {
        // check id
        var id = ReadRegisters(100, DebugLogReadException);
        // Register 100 is the same 32-bit value ReadCurrentFirmwareVersion decodes; any read
        // failure here means the device is treated as unidentifiable.
        if (id == null)
            throw new ComponentNotIdentifiableException("Charge point not identifiable");

        // check which variant of the modbus protocol is used
        Logger.Debug("Modbus protocol version: checking for new precise register");

        // The probe uses the non-reporting handler, so a device that rejects register 716 with a
        // slave exception only selects V09 instead of logging or flagging an error.
        if (ReadRegisters32(716, 1, HandleReadExceptionWithoutErrorReporting) != null)
        {
            _modbusProtocolVersion = ProtocolVersion.V14;

            Logger.Info("Modbus protocol version for new precise register used");
        }
        else
        {
            _modbusProtocolVersion = ProtocolVersion.V09;

            Logger.Info("Modbus protocol version 0.9 used");
        }
    }

    /// <summary>
    /// Subscribers must be attached before this runs: a read is queued only for event groups that
    /// have a handler now, and later subscriptions are not polled.
    /// </summary>
    protected override void SetupPolling()
    {
        // Queued unconditionally because the setpoint manager relies on periodic reads of register
        // 1000.
        _scheduler.Add(ReadChargingCurrentSetpoint, TimeSpan.FromSeconds(5)); // this reads ChargingCurrent and DisplayMessageId

        if (ChargingPowerL1Changed != null || ChargingPowerL2Changed != null || ChargingPowerL3Changed != null || ChargingPowerSumChanged != null)
            _scheduler.Add(ReadPowerRegisters, TimeSpan.FromSeconds(5));

        if (ChargingCurrentSumChanged != null || ChargingCurrentHighestPhaseValueChanged != null || ChargingCurrentL1Changed != null || ChargingCurrentL2Changed != null || ChargingCurrentL3Changed != null)
            _scheduler.Add(ReadCurrentRegisters, TimeSpan.FromSeconds(5));

        if (FirmwareVersionChanged != null)
            _scheduler.Add(ReadCurrentFirmwareVersion, TimeSpan.FromSeconds(20)); // is constant, rare read ok

        if (EnergyConsumptionTotalChanged != null)
            _scheduler.Add(ReadEnergyConsumptionTotal, TimeSpan.FromSeconds(5)); // it is not advised to use _scheduler.Interval < 5 seconds for eich modbus access

        if (TimeStampStartChargingChanged != null || LastChargingDurationChanged != null ||
            TimeStampEndChargingChanged != null)
            _scheduler.Add(ReadSessionTimeRegisters, TimeSpan.FromSeconds(5));

        if (FaultStateChanged != null)
            _scheduler.Add(ReadFaultRegisters, TimeSpan.FromSeconds(5));

        // Status is polled every second, faster than the 5 s used for other registers, and one
        // read feeds four events.
        if (StatusChanged != null || ChargingStateChanged != null || CarConnectionChanged != null || InterruptionStateChanged != null)
            _scheduler.Add(ReadChargePointStatus, TimeSpan.FromSeconds(1));

        if (CarIDChanged != null)
            _scheduler.Add(ReadCarId, TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Blocks the caller until the phase switcher has recovered and initialized; both steps route
    /// any interruption change through the setpoint manager, reading the start value from register
    /// 1000 and writing with SetHemsCurrentLimit.
    /// </summary>
    public override void StartPolling()
    {
        Logger.Debug("Start polling");
        _scheduler.Start();
        _switcher.RecoverPhaseSwitch(state =>
            _setpointZeroCurrentManager.SwitchInterruptionState(state, InitializeChargingCurrentSetpoint,
                SetHemsCurrentLimit)).GetAwaiter().GetResult();
        _switcher.InitializePhaseSwitching(state =>
            _setpointZeroCurrentManager.SwitchInterruptionState(state, InitializeChargingCurrentSetpoint,
                SetHemsCurrentLimit)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Aborts any in-flight phase switch after halting the scheduler, so no polled read runs while
    /// the switch is cancelled.
    /// </summary>
    public override void StopPolling()
    {
        Logger.Debug("Stop polling");
        _scheduler?.Stop();
        _switcher.AbortPhaseSwitch();
    }

    /// <summary>
    /// The scheduler is disposed only if it was created here; the Modbus master is always disposed
    /// and cleared.
    /// </summary>
    protected override void Dispose(Boolean disposing)
    {
        if (disposing == true)
        {
            if (_schedulerOwner)
                _scheduler?.Dispose();
            modbusMaster?.Dispose();
            modbusMaster = null;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Used by polled reads: communication failures escalate through ConnectionErrorOccurred, while
    /// any other failure records a Communication read error against the register.
    /// </summary>
    protected void HandleReadExceptionWithErrorReporting(ushort register, Exception ex)
    {
        // IOException counts as a connection loss unless its message contains "Unexpected byte
        // count"; that case falls to the else branch and only records a register error.
        if (ex is InvalidOperationException || ex is TimeoutException ||
                (ex is System.IO.IOException && !ex.Message.Contains("Unexpected byte count")))
        // workaround: don't treat "Unexpected byte count" as communication problem,
        // because in that case the connection was not lost, and the wallbox did not close the tcp port
        {
            // communication problems
            Logger.Error($"Connection problem during read register {register}: {ex.Message}");
            ConnectionErrorOccurred();
        }
        else
        {
            Logger.Error($"Can't read {register}: {ex.Message}");
            ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Read,
                ErrorHandler.Errors.FunctionSpecificErrors.Communication, register);
        }
    }

    /// <summary>
    /// Used for probing: same connection-loss rule as above, but other failures are only logged at
    /// debug level and slave exceptions, such as an unsupported register, are ignored entirely.
    /// </summary>
    private void HandleReadExceptionWithoutErrorReporting(ushort register, Exception ex)
    {
        if (ex is InvalidOperationException || ex is TimeoutException ||
                (ex is System.IO.IOException && !ex.Message.Contains("Unexpected byte count")))
        // workaround: don't treat "Unexpected byte count" as communication problem,
        // because in that case the connection was not lost, and the wallbox did not close the tcp port
        {
            // communication problems
            Logger.Error($"Connection problem during read register {register}: {ex.Message}");
            ConnectionErrorOccurred();
        }
        else if (!(ex is SlaveException))
        {
            Logger.Debug($"Can't read register {register}: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads len holding registers and clears the read error for the start register on success;
    /// every failure, including a short reply, becomes null after the callback runs.
    /// </summary>
    protected ushort[] ReadRegisters16(ushort register, ushort len, OnReadException onReadExceptionCallback)
    {
        try
        {
            var result = modbusMaster.ReadHoldingRegisters((Byte)ClientId, register, len);
            // A reply of the wrong length is thrown into the catch below, so the callback
            // classifies it like any other read failure.
            if (result == null || result.Length != len)
                throw new InvalidResponseLengthException(len, (uint?)result?.Length);
            ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Read,
                ErrorHandler.Errors.FunctionSpecificErrors.NoError, register);
            return result;
        }
        catch (Exception ex)
        {
            onReadExceptionCallback(register, ex);
            return null;
        }
    }

    /// <summary>
    /// Reads len 32-bit values as 2*len 16-bit registers, high word first; for example registers
    /// 0x0001 and 0x0002 become 0x00010002, which is 65538.
    /// </summary>
    protected uint[] ReadRegisters32(ushort register, ushort len, OnReadException onReadExceptionCallback)
    {
        // The length is rechecked here because a null or short result from ReadRegisters16 must
        // not be indexed.
        var result = ReadRegisters16(register, (ushort)(len * 2),onReadExceptionCallback);
        if (result == null || result.Length != len * 2)
            return null;

        uint[] result32 = new uint[len];
        for (int i = 0; i < result.Length; i += 2)
            result32[i / 2] = (uint)result[i] << 16 | result[i + 1];
        return result32;
    }

    /// <summary>
    /// Convenience for a single 32-bit value at the given address; null when the read failed.
    /// </summary>
    protected uint? ReadRegisters(ushort registerStartAddress, OnReadException onReadExceptionCallback)
    {
        var result = ReadRegisters32(registerStartAddress, 1, onReadExceptionCallback);
        return result?[0];
    }

    /// <summary>
    /// Writes are refused while disconnected and return false, so callers such as the setpoint
    /// manager learn the write did not happen.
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
            modbusMaster.WriteSingleRegister((Byte)ClientId, register, value);
        }
        catch (Exception ex)
        {
            // Unlike reads, every IOException on a write is treated as a connection loss.
            if (ex is InvalidOperationException || ex is TimeoutException || ex is System.IO.IOException)
            {
                // communication problems
                Logger.Error($"Connection problem during write register {register}: {ex.Message}");
                ConnectionErrorOccurred();
            }
            else
            {
                Logger.Error($"Can't write register {register}: {ex.Message}");
                ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Write,
                    ErrorHandler.Errors.FunctionSpecificErrors.Communication, register);
            }

            return false;
        }

        // A successful write clears the write error recorded for this register.
        ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Write,
            ErrorHandler.Errors.FunctionSpecificErrors.NoError, register);
        return true;
    }

    /// <summary>
    /// Reads three 32-bit phase currents from register 212 onward in mA; uint.MaxValue marks a
    /// phase with no value, which is published as NaN and left out of the highest-phase and sum
    /// values.
    /// </summary>
    private void ReadCurrentRegisters()
    {
        var currents = ReadRegisters32(212, 3, HandleReadExceptionWithErrorReporting);
        if (currents == null)
            return;

        // Both stay null until a valid phase is seen; if all three are missing, the highest and
        // sum events carry NaN. Example: L1=6000, L2=MaxValue, L3=8000 gives L2 NaN, highest 8000
        // mA, sum 14000 mA.
        uint? maxCurrent = null;
        uint? sumCurrent = null;

        var currentL1 = currents[0];
        if (currentL1 != uint.MaxValue)
        {
            maxCurrent = currentL1;
            sumCurrent = currentL1;

            OnChargingCurrentL1Changed(new CurrentEventArgs(new MilliAmpere(currentL1)));
        }
        else
            OnChargingCurrentL1Changed(new CurrentEventArgs(CurrentValue.CurrentNaN));

        var currentL2 = currents[1];
        if (currentL2 != uint.MaxValue)
        {
            if (maxCurrent != null && currentL2 > maxCurrent)
                maxCurrent = currentL2;
            else if (maxCurrent == null)
                maxCurrent = currentL2;

            if (sumCurrent == null)
                sumCurrent = currentL2;
            else
                sumCurrent += currentL2;

            OnChargingCurrentL2Changed(new CurrentEventArgs(new MilliAmpere(currentL2)));
        }
        else
            OnChargingCurrentL2Changed(new CurrentEventArgs(CurrentValue.CurrentNaN));

        var currentL3 = currents[2];
        if (currentL3 != uint.MaxValue)
        {

            if (maxCurrent != null && currentL3 > maxCurrent)
                maxCurrent = currentL3;
            else if (maxCurrent == null)
                maxCurrent = currentL3;

            if (sumCurrent == null)
                sumCurrent = currentL3;
            else
                sumCurrent += currentL3;

            OnChargingCurrentL3Changed(new CurrentEventArgs(new MilliAmpere(currentL3)));
        }
        else
            OnChargingCurrentL3Changed(new CurrentEventArgs(CurrentValue.CurrentNaN));

        if (maxCurrent == null)
        {
            OnChargingCurrentHighestPhaseValueChanged(
                new CurrentEventArgs(CurrentValue.CurrentNaN));
        }
        else
        {
            CurrentValue maxCurrentVal = new MilliAmpere(maxCurrent.Value);
            OnChargingCurrentHighestPhaseValueChanged(new CurrentEventArgs(maxCurrentVal));
        }

        if (sumCurrent == null)
        {
            OnChargingCurrentSumChanged(new CurrentEventArgs(CurrentValue.CurrentNaN));
        }
        else
        {
            CurrentValue sumCurrentVal = new MilliAmpere(sumCurrent.Value);
            OnChargingCurrentSumChanged(new CurrentEventArgs(sumCurrentVal));
        }
    }

    /// <summary>
    /// The manager receives a reader that returns register 1000 in whole amperes, or null on
    /// failure, plus the writer it may use to push a corrected value.
    /// </summary>
    private void ReadChargingCurrentSetpoint()
    {
        _setpointZeroCurrentManager.ReadChargingCurrentSetpoint(() =>
        {
            var registers = ReadRegisters16(1000, 1, HandleReadExceptionWithErrorReporting);
            if (registers == null) return null;

            return new Ampere(registers[0]);
        }, SetHemsCurrentLimit);
    }

    /// <summary>
    /// Splits the 32-bit value from register 100 into four bytes, most significant first, and turns
    /// each byte into one character of the version string.
    /// </summary>
    private void ReadCurrentFirmwareVersion()
    {
        var firmwareTmp = ReadRegisters(100, HandleReadExceptionWithErrorReporting);
        if (firmwareTmp == null)
            return;

        char b1 = (char)((firmwareTmp & 0xFF000000) >> 24);
        char b2 = (char)((firmwareTmp & 0x00FF0000) >> 16);
        char b3 = (char)((firmwareTmp & 0x0000FF00) >> 8);
        char b4 = (char)(firmwareTmp & 0x000000FF);

        string firmwareNameVersion = Char.ConvertFromUtf32(b1);
        firmwareNameVersion += Char.ConvertFromUtf32(b2);
        firmwareNameVersion += Char.ConvertFromUtf32(b3);
        firmwareNameVersion += Char.ConvertFromUtf32(b4);

        var fw = new FirmwareVersion(firmwareNameVersion);
        OnFirmwareVersionChanged(new FirmwareVersionEventArgs(fw));
    }

    /// <summary>
    /// The register set depends on the detected protocol version; a null version takes the V09
    /// path.
    /// </summary>
    private void ReadEnergyConsumptionTotal()
    {
        if (_modbusProtocolVersion == ProtocolVersion.V14)
        {
            // V14 keeps the total in one 32-bit register 218, passed through as watt-hours.
            var energyRegisters = ReadRegisters32(218, 1, HandleReadExceptionWithErrorReporting); // kWh int (precise)

            if (energyRegisters != null)
            {
                EnergyValue energyValue = new WattHour(energyRegisters[0]);
                OnEnergyConsumptionTotalChanged(new EnergyEventArgs(energyValue));
            }
        }
        else
        {
            // At the Bender Charge Control the meter value is written to 3 addresses.
            // 1st : Full kWh , i.e. after reaching 1 kWh the value is incremented and the decimal (Wh) register is reset to 0.
            // 2nd : Decimal Wh, value from 0 to 999.
            // 3rd : The meter value in Wh.
            // Adding the three values, with the full kWh scaled to Wh, gives the current meter value.
            var result = ReadRegisters32(200, 3, HandleReadExceptionWithErrorReporting);
            if (result == null)
                return;

            // uint.MaxValue in any of the three registers is read as 0 so an uninitialized
            // register does not inflate the total.
            var registerkWH = result[0];
            if (registerkWH == uint.MaxValue)  // In case register is not initialized in wallbox
                registerkWH = 0;
            var registerWH = result[1];
            if (registerWH == uint.MaxValue)
                registerWH = 0;
            var registerk0WH = result[2];
            if (registerk0WH == uint.MaxValue)
                registerk0WH = 0;

            // The register registerA gives the amount of kWh.
            // As this is incremented only when consumption is at least 1 kWh, we need to add register B that gives the decimals.
            // As register B is reset to 0 when 1 kWh is reached and there has to be added the register registerk0WH that gives the Wh of the current kWh.
            // Examples : 50,000 kWh consumption would result in 50,50,0 (meaning 50 kWh, 50 Wh, 0 Wh) and 50,651 consumption is 50,651,0 (= 50 kWh, 651 Wh, 0 Wh)
            // and 50,651 consumption would be 50,651,1 (=50 kWh, 651 Wh, 1 Wh) and 50 kWh consumption would be 51,0,1 (= 51 kWh, 0 Wh, 1 Wh)
            var energyWattHours = registerkWH * 1000 + registerWH + registerk0WH;

            EnergyValue energyValue = new WattHour(energyWattHours);
            OnEnergyConsumptionTotalChanged(new EnergyEventArgs(energyValue));
        }
    }

    /// <summary>
    /// Reads three 32-bit phase powers from register 206 onward in watts; like the currents,
    /// uint.MaxValue means no value, published as NaN and skipped in the sum.
    /// </summary>
    private void ReadPowerRegisters()
    {
        var powers = ReadRegisters32(206, 3, HandleReadExceptionWithErrorReporting);
        if (powers == null)
            return;

        // Stays null unless at least one phase is valid, so the sum is NaN only when all three are
        // missing; for example 1000, MaxValue and 2000 give a sum of 3000 W.
        uint? totalPower = null;

        var powerL1 = powers[0];
        if (powerL1 != uint.MaxValue)
        {
            totalPower = powerL1;

            OnChargingPowerL1Changed(new PowerEventArgs(new Watt(powerL1)));
        }
        else
            OnChargingPowerL1Changed(new PowerEventArgs(new Watt(double.NaN)));


        var powerL2 = powers[1];
        if (powerL2 != uint.MaxValue)
        {
            if (totalPower == null)
                totalPower = powerL2;
            else
                totalPower += powerL2;

            OnChargingPowerL2Changed(new PowerEventArgs(new Watt(powerL2)));
        }
        else
            OnChargingPowerL2Changed(new PowerEventArgs(new Watt(double.NaN)));


        var powerL3 = powers[2];
        if (powerL3 != uint.MaxValue)
        {
            if (totalPower == null)
                totalPower = powerL3;
            else
                totalPower += powerL3;

            OnChargingPowerL3Changed(new PowerEventArgs(new Watt(powerL3)));
        }
        else
            OnChargingPowerL3Changed(new PowerEventArgs(new Watt(double.NaN)));


        if (totalPower == null)
            OnChargingPowerSumChanged(new PowerEventArgs(new Watt(double.NaN)));
        else
            OnChargingPowerSumChanged(new PowerEventArgs(new Watt(totalPower.Value)));
    }

    /// <summary>
    /// Decodes packed BCD hhmmss from the low 24 bits, one decimal digit per nibble; for example
    /// 0x00123456 gives 12:34:56. Digits above 23 hours or 59 minutes or seconds are passed on to
    /// TimeSpan unchanged.
    /// </summary>
    private static TimeSpan BcdIntToTimeSpan(int bcd)
    {
        int seconds = (bcd & 0x0F) + ((bcd >> 4) & 0x0F) * 10;
        int minutes = ((bcd >> 8) & 0x0F) + ((bcd >> 12) & 0x0F) * 10;
        int hours = ((bcd >> 16) & 0x0F) + ((bcd >> 20) & 0x0F) * 10;

        return new TimeSpan(hours, minutes, seconds);
    }

    /// <summary>
    /// Publishes start time, last duration and end time together; if the BCD block read fails,
    /// nothing is published, even when the V14 duration was read.
    /// </summary>
    private void ReadSessionTimeRegisters()
    {
        TimeSpan? chargingDuration = null; // OCPP 1.5: [seconds]
        if (_modbusProtocolVersion == ProtocolVersion.V14)
        {
            var r = ReadRegisters32(718, 1, HandleReadExceptionWithErrorReporting); // in seconds, int
            if (r != null)
                chargingDuration = TimeSpan.FromSeconds(r[0]);
        }

        // Five 16-bit registers: start time as two words, duration in seconds as one word, end
        // time as two words.
        var regs = ReadRegisters16(707, 5, HandleReadExceptionWithErrorReporting); // in BCD code, not in seconds
        if (regs == null)
            return;

        // The two words are joined high first before BCD decoding, like the 32-bit reads.
        TimeSpan? timeStampBeginCharge = BcdIntToTimeSpan(regs[0] << 16 | regs[1]);
        // The 16-bit duration word is used only when the V14 register 718 was not read or failed.
        if (chargingDuration == null) // if wasn't necessary read, then equals in seconds
            chargingDuration = TimeSpan.FromSeconds(regs[2]);
        TimeSpan? timeStampEndCharge = BcdIntToTimeSpan(regs[3] << 16 | regs[4]);

        OnTimeStampStartChargingChanged(new TimeSpanEventArgs(timeStampBeginCharge.Value));
        OnLastChargingDurationChanged(new TimeSpanEventArgs(chargingDuration.Value));
        OnTimeStampEndChargingChanged(new TimeSpanEventArgs(timeStampEndCharge.Value));
    }

    /// <summary>
    /// Reverses the byte order of a 32-bit value; for example 0x11223344 becomes 0x44332211.
    /// </summary>
    private static uint SwapEndianess(uint value)
    {
        return   0U
            | ((value & 0xFF000000) >> 24)
            | ((value & 0x00FF0000) >> 8)
            | ((value & 0x0000FF00) << 8)
            | ((value & 0x000000FF) << 24);
    }

    /// <summary>
    /// Any nonzero fault word sets the charge point's component-specific error, and all four being
    /// zero clears it; the FaultState is built from the words in reverse order with each one
    /// byte-swapped.
    /// </summary>
    private void ReadFaultRegisters()
    {
        // 3 u32 registers are used for fault information each with two different 16 bit values
        // so we have to read 4 u32 registers and build the fault information from it
        var regs = ReadRegisters32(105, 4, HandleReadExceptionWithErrorReporting); // low-end number (MSB first)
        if (regs == null)
            return;

        if (regs[0] != 0 || regs[1] != 0 || regs[2] != 0 || regs[3] != 0)
        {
            //setzt den Fehler für Fehlerstatuse
            ErrorHandlerDelegates.SetError(ErrorHandler.Errors.ChargePointCore.FunctionUnspecificErrors
                .ComponentSpecificError);
        }
        else
        {
            //löscht den Error für Fehlerstatus
            ErrorHandlerDelegates.UnsetError(ErrorHandler.Errors.ChargePointCore.FunctionUnspecificErrors
                .ComponentSpecificError);
        }

        FaultState state = new FaultState(SwapEndianess(regs[3]),
                                          SwapEndianess(regs[2]),
                                          SwapEndianess(regs[1]),
                                          SwapEndianess(regs[0]));

        OnFaultStateChanged(new Events.ChargePoints.FaultStateEventArgs(state));
    }

    /// <summary>
    /// Combines the status code with the switcher's interruption flag: codes 1 to 4 become
    /// Interrupted while interrupted, 5 is always Error, and any other code is logged and mapped to
    /// Illegal.
    /// </summary>
    private ChargePointStatus ParseChargePointStatus(uint state)
    {
        InterruptionState iState = _switcher.Interrupted ? InterruptionState.Interrupted : InterruptionState.Continued;
        switch (state)
        {
            case 1:
                return iState == InterruptionState.Continued ? ChargePointStatus.Available : ChargePointStatus.Interrupted;
            case 2:
                return iState == InterruptionState.Continued ? ChargePointStatus.PluggedIn : ChargePointStatus.Interrupted;
            case 3:
                return iState == InterruptionState.Continued ? ChargePointStatus.Charging : ChargePointStatus.Interrupted;
            case 4:
                return iState == InterruptionState.Continued ? ChargePointStatus.ChargingAndVentilation : ChargePointStatus.Interrupted;
            case 5:
                return ChargePointStatus.Error;
            default:
                Logger.Error($"Invalid state: 0x{state:X}");
                return ChargePointStatus.Illegal;
        }
    }

    /// <summary>
    /// Returns false only for codes outside 1 to 5; code 5 is a known code, so it returns true but
    /// with Unknown, which suppresses the car connection event.
    /// </summary>
    private Boolean ParseCarConnection(ushort state, out CarConnection carConnection)
    {
        switch (state)
        {
            case 1: // Available
                carConnection = CarConnection.Disconnected;
                return true;
            case 2: // Connected
            case 3: // Charging
            case 4: // ChargingWithVentilation
                carConnection = CarConnection.Connected;
                return true;
            case 5: // FatalFault
                carConnection = CarConnection.Unknown;
                return true;
            default:
                carConnection = CarConnection.Unknown;
                return false;
        }
    }

    /// <summary>
    /// One 16-bit status register feeds the status, car connection, interruption and operating
    /// state events on every successful poll.
    /// </summary>
    private void ReadChargePointStatus()
    {
        var result = ReadRegisters16(122, 1, HandleReadExceptionWithErrorReporting);
        if (result == null)
            return;

        ChargePointStatus chargePointStatus = ParseChargePointStatus(result[0]);
        CarConnection carConnection;
        // An unparseable status code records a parse error against register 122 but the remaining
        // events are still raised.
        if (ParseCarConnection(result[0], out carConnection))
        {
            ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Parse, ErrorHandler.Errors.FunctionSpecificErrors.NoError, 122);
            if (carConnection != CarConnection.Unknown)
                OnCarConnectionChanged(new CarConnectionEventArgs(carConnection));
        }
        else
        {
            ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Parse, ErrorHandler.Errors.FunctionSpecificErrors.Communication, 122);
        }

        // The interruption state comes from the phase switcher, not from the device, so it is
        // republished on each status poll.
        OnInterruptionStateChanged(new InterruptionStateEventArgs(_switcher.Interrupted ? InterruptionState.Interrupted : InterruptionState.Continued));
        OnStatusChanged(new StatusEventArgs(chargePointStatus));
        // Started is derived from the numeric value of ChargePointStatus lying in the half-open
        // range 8 to 11. This depends on the enum's underlying values.
        OperatingState opState = (ushort) chargePointStatus >= 8 && (ushort) chargePointStatus < 11
            ? OperatingState.Started
            : OperatingState.Stopped;
        OnChargingStateChanged(new OperatingStateEventArgs(opState));
    }

    /// <summary>
    /// Three 32-bit registers from 741 hold up to twelve bytes, each turned into one character,
    /// most significant byte of each register first.
    /// </summary>
    private void ReadCarId()
    {
        const ushort carIDSTART = 741;
        const ushort carIDCARDLENGTH = 3;

        var result = ReadRegisters32(carIDSTART, carIDCARDLENGTH, HandleReadExceptionWithErrorReporting); // u32
        if (result == null)
            return;

        String carIDString = "";
        // All-zero registers are reported as "-"; if only some are zero, their zero bytes are
        // still appended as NUL characters.
        if (result[0] == 0 && result[1] == 0 && result[2] == 0)
            carIDString = "-";
        else
        {
            foreach (var regVal in result)
            {
                int regInt = (int)regVal;
                for (int shift = 24; shift >= 0; shift -= 8)
                    carIDString += Char.ConvertFromUtf32((regInt >> shift) & 0xFF);
            }
        }

        OnCarIdChanged(new CarIDEventArgs(carIDString));
    }

    /// <summary>
    /// Supplies the setpoint manager with the current register 1000 value, pushed into the
    /// configured load current limits; null means the read failed.
    /// </summary>
    private CurrentValue InitializeChargingCurrentSetpoint()
    {
        var result = ReadRegisters16(1000, 1, HandleReadExceptionWithErrorReporting);
        if (result == null) return null;

        CurrentValue curSP = new Ampere(result[0]);

        // Limit the Setpoint for the Wallbox by the ETS-Current-Limit
        if (LoadCurrentLimits.PushIntoLimits(ref curSP))
            Logger.Info($"Limiting CurrentSetpoint to ETS ChargeCurrent limit {curSP}.");
        return curSP;
    }

    /// <summary>
    /// The switcher performs the interruption and calls back so the setpoint manager can zero or
    /// restore the current on register 1000.
    /// </summary>
    public override async Task SwitchInterruptionState(InterruptionState state)
    {
        await _switcher.DoInterruption(state, state1 =>
            _setpointZeroCurrentManager.SwitchInterruptionState(state1, InitializeChargingCurrentSetpoint,
                SetHemsCurrentLimit));
    }

    /// <summary>
    /// Single write path to register 1000; the setpoint is converted to ushort by a cast, so values
    /// outside 0 to 65535 must be rejected before calling it.
    /// </summary>
    private bool SetHemsCurrentLimit(CurrentValue setpoint)
    {
        return WriteRegister(1000, (ushort)setpoint.AsAmpere); // Ampere, whole number (0 - 65535)
    }

    /// <inheritdoc cref="Interfaces.ChargePoints.IChargePointControl.SetChargingCurrentSetpoint"/>
    public override async Task SetChargingCurrentSetpoint(CurrentValue setpoint)
    {
        // When no scheduler exists the call completes without writing anything.
        if (_scheduler != null)
        {
            // Runs inside the scheduler so the write is serialized with the polled Modbus reads.
            await _scheduler.DoOnce(() =>
            {
                // NaN, negative values or values above 65535 A record a ValueOutOfRange write
                // error for register 1000 and skip the write.
                if (setpoint.IsNaN || setpoint.AsAmpere < UInt16.MinValue || setpoint.AsAmpere > UInt16.MaxValue)
                {
                    Logger.Error($"ChargingCurrent out of range (<{UInt16.MinValue} or >{UInt16.MaxValue}): {setpoint.ToAmpereString()}");
                    ErrorHandlerDelegates.SetError(ErrorHandler.ErrorToOperationRelationship.Write,
                        ErrorHandler.Errors.FunctionSpecificErrors.ValueOutOfRange, 1000);
                    return;
                }

                // The setpoint is replaced with its rounded whole-ampere value before the manager
                // decides whether to write it.
                setpoint = new Ampere(setpoint.AsRoundedAmpere);
                _setpointZeroCurrentManager.SetChargingCurrentSetpoint(setpoint, SetHemsCurrentLimit);
            });
        }
    }

    /// <summary>
    /// Same pattern as interruption: the switcher changes phases and routes any interruption it
    /// needs through the setpoint manager.
    /// </summary>
    public override async Task SwitchNumberOfPhases(SelectablePhases phases)
    {
        await _switcher.DoSwitch(phases, state =>
            _setpointZeroCurrentManager.SwitchInterruptionState(state, InitializeChargingCurrentSetpoint,
                SetHemsCurrentLimit));
    }

    #region Events

    /// <summary>
    /// The poll-driven events below are raised only when ReadChargePointStatus, ReadFaultRegisters
    /// and the other scheduled reads succeed.
    /// </summary>
    public override event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged;

    private void OnInterruptionStateChanged(InterruptionStateEventArgs e)
    {
        InterruptionStateChanged?.Invoke(this, e);
    }

    public override event EventHandler<FaultStateEventArgs> FaultStateChanged;

    private void OnFaultStateChanged(FaultStateEventArgs e)
    {
        FaultStateChanged?.Invoke(this, e);
    }

    public override event EventHandler<StatusEventArgs> StatusChanged;

    private void OnStatusChanged(StatusEventArgs e)
    {
        StatusChanged?.Invoke(this, e);
    }

    public override event EventHandler<CarConnectionEventArgs> CarConnectionChanged;

    private void OnCarConnectionChanged(CarConnectionEventArgs e)
    {
        CarConnectionChanged?.Invoke(this, e);
    }

    public override event EventHandler<OperatingStateEventArgs> ChargingStateChanged;

    private void OnChargingStateChanged(OperatingStateEventArgs e)
    {
        ChargingStateChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Raised through OnChargingCurrentSetpointChanged, which forwards the setpoint manager's event
    /// with this object as sender.
    /// </summary>
    public override event EventHandler<CurrentEventArgs> ChargingCurrentSetpointChanged;

    private void OnChargingCurrentSetpointChanged(object sender, CurrentEventArgs e) =>
        ChargingCurrentSetpointChanged?.Invoke(this, e);

    public event EventHandler<CurrentEventArgs> ChargingCurrentSumChanged;

    private void OnChargingCurrentSumChanged(CurrentEventArgs e)
    {
        ChargingCurrentSumChanged?.Invoke(this, e);
    }

    public event EventHandler<CurrentEventArgs> ChargingCurrentHighestPhaseValueChanged;

    private void OnChargingCurrentHighestPhaseValueChanged(CurrentEventArgs e)
    {
        ChargingCurrentHighestPhaseValueChanged?.Invoke(this, e);
    }

    public event EventHandler<CurrentEventArgs> ChargingCurrentL1Changed;

    private void OnChargingCurrentL1Changed(CurrentEventArgs e)
    {
        ChargingCurrentL1Changed?.Invoke(this, e);
    }

    public event EventHandler<CurrentEventArgs> ChargingCurrentL2Changed;

    private void OnChargingCurrentL2Changed(CurrentEventArgs e)
    {
        ChargingCurrentL2Changed?.Invoke(this, e);
    }

    public event EventHandler<CurrentEventArgs> ChargingCurrentL3Changed;

    private void OnChargingCurrentL3Changed(CurrentEventArgs e)
    {
        ChargingCurrentL3Changed?.Invoke(this, e);
    }

    public event EventHandler<PowerEventArgs> ChargingPowerSumChanged;

    private void OnChargingPowerSumChanged(PowerEventArgs e)
    {
        ChargingPowerSumChanged?.Invoke(this, e);
    }

    public event EventHandler<PowerEventArgs> ChargingPowerL1Changed;

    private void OnChargingPowerL1Changed(PowerEventArgs e)
    {
        ChargingPowerL1Changed?.Invoke(this, e);
    }

    public event EventHandler<PowerEventArgs> ChargingPowerL2Changed;

    private void OnChargingPowerL2Changed(PowerEventArgs e)
    {
        ChargingPowerL2Changed?.Invoke(this, e);
    }

    public event EventHandler<PowerEventArgs> ChargingPowerL3Changed;

    private void OnChargingPowerL3Changed(PowerEventArgs e)
    {
        ChargingPowerL3Changed?.Invoke(this, e);
    }

    public event EventHandler<EnergyEventArgs> EnergyConsumptionTotalChanged;

    private void OnEnergyConsumptionTotalChanged(EnergyEventArgs e)
    {
        EnergyConsumptionTotalChanged?.Invoke(this, e);
    }

    public override event EventHandler<TimeSpanEventArgs> TimeStampStartChargingChanged;

    private void OnTimeStampStartChargingChanged(TimeSpanEventArgs e)
    {
        TimeStampStartChargingChanged?.Invoke(this, e);
    }

    public override event EventHandler<TimeSpanEventArgs> TimeStampEndChargingChanged;

    private void OnTimeStampEndChargingChanged(TimeSpanEventArgs e)
    {
        TimeStampEndChargingChanged?.Invoke(this, e);
    }

    public override event EventHandler<TimeSpanEventArgs> LastChargingDurationChanged;

    private void OnLastChargingDurationChanged(TimeSpanEventArgs e)
    {
        LastChargingDurationChanged?.Invoke(this, e);
    }

    public override event EventHandler<FirmwareVersionEventArgs> FirmwareVersionChanged;

    private void OnFirmwareVersionChanged(FirmwareVersionEventArgs e)
    {
        FirmwareVersionChanged?.Invoke(this, e);
    }

    /// <summary>
    /// Subscriptions are passed straight to the phase switcher, which raises this event itself.
    /// </summary>
    public override event EventHandler<Events.ChargePoints.NumberOfSelectablePhasesEventArgs> NumberOfPhasesChanged
    {
        add => _switcher.NumberOfPhasesChanged += value;
        remove => _switcher.NumberOfPhasesChanged -= value;
    }

    /// <summary>
    /// Forwarded to the phase switcher in the same way as NumberOfPhasesChanged.
    /// </summary>
    public override event EventHandler<Events.ChargePoints.ContactorEventArgs> SwitchContactorSignal
    {
        add => _switcher.SwitchContactorSignal += value;
        remove => _switcher.SwitchContactorSignal -= value;
    }

    public override event EventHandler<CarIDEventArgs> CarIDChanged;

    private void OnCarIdChanged(CarIDEventArgs e)
    {
        CarIDChanged?.Invoke(this, e);
    }

    public void SetEnergyConsumptionTotal(EnergyValue value)
    {
    }

    /// <summary>
    /// The meter error events are not offered here: subscribing or unsubscribing any of these three
    /// throws NotSupportedException.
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
}

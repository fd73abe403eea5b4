/*
 * Keeps a charging current setpoint and implements interruption by writing 0 A, then restoring the
 * remembered setpoint when charging continues. Callers supply read and write delegates; this class
 * decides what to write and when, and never reaches the hardware itself. The stored setpoint and
 * interruption state change only under _chargingCurrentLock, which serializes setpoint commands,
 * polled reads and interruption switches. While interrupted, new setpoints are stored but not
 * written, and a 0 A read is published as the stored setpoint rather than as zero.
 */
using HardwareComponents.Interfaces.ChargePoints;
using HardwareComponents.Events.ChargePoints;
using HardwareComponentsShared.Events;
using log4net;
using System;
using UnitValues;

namespace HardwareComponents.ChargePoints.Implementations
{
    public class ChargingCurrentSetpointZeroCurrentManager : IChargingCurrentSetpointZeroCurrentManager
    {

        private readonly ILog _logger;
        private CurrentLimits LoadCurrentLimits { get; }

        /// <summary>
        /// The setpoint to restore after an interruption; null until a setpoint is set, read or
        /// initialised.
        /// </summary>
        private UnitValues.CurrentValue _chargeCurrentSetpoint;
        /// <summary>
        /// Guards _chargeCurrentSetpoint and Interruption; the event is raised only after the lock
        /// is released.
        /// </summary>
        private readonly object _chargingCurrentLock = new();

        /// <summary>
        /// Starts as Continued and changes only in SwitchInterruptionState after a successful
        /// write.
        /// </summary>
        private InterruptionState Interruption { get; set; } = InterruptionState.Continued;
        /// <summary>
        /// When true, 0 A is exempt from limit enforcement, so it is not pushed up to the minimum
        /// limit.
        /// </summary>
        private readonly bool _supportZeroAmpereAsSetpoint;

        public ChargingCurrentSetpointZeroCurrentManager(SlotNumber slot, CurrentLimits currentLimits, bool supportZeroAmpereAsSetpoint = true)
        {
            _supportZeroAmpereAsSetpoint = supportZeroAmpereAsSetpoint;
            _logger = LogManager.GetLogger($"{GetType().FullName}[{slot.ToString()}]: ");
            LoadCurrentLimits = currentLimits;
        }

        public void SetChargingCurrentSetpoint(UnitValues.CurrentValue setpoint, WriteChargingCurrent writeChargingCurrent)
        {
            // A null setpoint or delegate is logged and ignored, leaving the stored setpoint
            // unchanged.
            if (setpoint is null)
            {
                _logger.Error($"{nameof(SetChargingCurrentSetpoint)} (with CurrentValue Func): set point is null.");
                return;
            }
            if (writeChargingCurrent is null)
            {
                _logger.Error($"{nameof(SetChargingCurrentSetpoint)}: {nameof(writeChargingCurrent)}<CurrentValue> is null");
                return;
            }
            lock (_chargingCurrentLock)
            {
                // Stored before the interruption check, so a setpoint sent while interrupted is
                // the one written when charging continues.
                _chargeCurrentSetpoint = setpoint;
                _logger.Info($"Set new ChargingCurrent to  {_chargeCurrentSetpoint.ToAmpereString()}");
                if (Interruption == InterruptionState.Interrupted)
                {
                    _logger.Info("ChargePoint is currently interrupted, new ChargingCurrent is deferred.");
                }
                else if (!writeChargingCurrent(_chargeCurrentSetpoint))
                {
                    _logger.Error($"SetChargingCurrentSetpoint: {nameof(writeChargingCurrent)}<CurrentValue> failed in caller.");
                }
            }
        }

        private void PushIntoLimitsAndWriteNewCurrent(ref UnitValues.CurrentValue chargingCurrent, WriteChargingCurrent writeChargingCurrent = null)
        {
            // Example: with zero supported, 0 A passes untouched; otherwise 0 A goes through
            // PushIntoLimits like any value. The delegate is called only when PushIntoLimits
            // reports a change.
            if (chargingCurrent.AsAmpere != 0 || !_supportZeroAmpereAsSetpoint)
            {
                if (LoadCurrentLimits.PushIntoLimits(ref chargingCurrent))
                {
                    _logger.Info($"Enforcing CurrentSetpoint to ETS ChargeCurrent limit {chargingCurrent}.");
                    if (writeChargingCurrent != null && !writeChargingCurrent(chargingCurrent))
                    {
                        _logger.Error($"{nameof(ReadChargingCurrentSetpoint)}: {nameof(writeChargingCurrent)}<ushort> failed in caller.");
                    }
                }
            }
        }

        public void ReadChargingCurrentSetpoint(ReadChargingCurrent readChargingCurrent, WriteChargingCurrent writeChargingCurrent)
        {
            if (readChargingCurrent is null)
            {
                _logger.Error($"{nameof(ReadChargingCurrentSetpoint)}: function is null.");
                return;
            }
            if (writeChargingCurrent is null)
            {
                _logger.Error($"{nameof(ReadChargingCurrentSetpoint)}: function is null");
                return;
            }
            CurrentValue publishCurrent = null;
            lock (_chargingCurrentLock)
            {
                // A null read ends the call without an event.
                CurrentValue current = readChargingCurrent();
                if (current is null)
                {
                    return;
                }
                if (Interruption == InterruptionState.Interrupted)
                {
                    // A non-zero read while interrupted is taken as a new setpoint. It is
                    // limit-enforced and stored without being written, and 0 A is written back to
                    // keep the device interrupted.
                    if (current.AsAmpere != 0)
                    {
                        publishCurrent = current;
                        PushIntoLimitsAndWriteNewCurrent(ref current);
                        _chargeCurrentSetpoint = current;
                        _logger.Info($"Storing '{_chargeCurrentSetpoint}' as new value and set interruption state.");
                        if (!writeChargingCurrent(CurrentValue.CurrentZero))
                        {
                            _logger.Error($"{nameof(ReadChargingCurrentSetpoint)}: {nameof(writeChargingCurrent)}<ushort> set 0A failed in caller.");
                        }
                    }
                    else
                    {
                        // A 0 A read is the interruption itself, so the stored setpoint is
                        // published instead; if none is stored yet, no event is raised.
                        publishCurrent = _chargeCurrentSetpoint;
                    }
                }
                else
                {
                    publishCurrent = current;
                    // When not interrupted, the read value is published, enforced against the
                    // limits with a write-back if adjusted, and stored.
                    PushIntoLimitsAndWriteNewCurrent(ref current, writeChargingCurrent);
                    _chargeCurrentSetpoint = current;
                }
            }
            if (publishCurrent is not null)
            {
                OnChargingCurrentSetpointChanged(new CurrentEventArgs(publishCurrent));
            }
        }

        public bool SwitchInterruptionState(InterruptionState state, ReadChargingCurrent initSetpoint, WriteChargingCurrent writeSetpoint)
        {
            if (initSetpoint is null)
            {
                _logger.Error($"{nameof(SwitchInterruptionState)}: Init function is null");
                return false;
            }
            if (writeSetpoint is null)
            {
                _logger.Error($"{nameof(SwitchInterruptionState)}: Write function is null");
                return false;
            }
            lock (_chargingCurrentLock)
            {
                // On first use the setpoint comes from initSetpoint and is limit-enforced without
                // writing, so that continuing has a value to restore.
                if (_chargeCurrentSetpoint is null)
                {
                    _chargeCurrentSetpoint = initSetpoint();
                    if (_chargeCurrentSetpoint is null)
                    {
                        _logger.Error($"{nameof(SwitchInterruptionState)}: Init function doesn't update the the current set point.");
                        return false;
                    }
                    PushIntoLimitsAndWriteNewCurrent(ref _chargeCurrentSetpoint);
                }
                // Example: with 16 A stored, interrupting writes 0 A and continuing writes 16 A.
                // Interruption changes only when the write succeeds, and the return value reports
                // that.
                if (state.Equals(InterruptionState.Interrupted))
                {
                    if (writeSetpoint(CurrentValue.CurrentZero))
                    {
                        Interruption = InterruptionState.Interrupted;
                        return true;
                    }
                    else
                    {
                        _logger.Error("Can't enable interruption");
                        return false;
                    }
                }
                else
                {
                    if (writeSetpoint(_chargeCurrentSetpoint))
                    {
                        Interruption = InterruptionState.Continued;
                        return true;
                    }
                    else
                    {
                        _logger.Error("Can't disable interruption");
                        return false;
                    }
                }
            }
        }


        public InterruptionState InterruptionState => Interruption;

        // Events -------------------------------------------------
        public event EventHandler<CurrentEventArgs> ChargingCurrentSetpointChanged;

        // Event triggers
        private void OnChargingCurrentSetpointChanged(CurrentEventArgs eventArgs)
        {
            ChargingCurrentSetpointChanged?.Invoke(this, eventArgs);
        }
    }
}

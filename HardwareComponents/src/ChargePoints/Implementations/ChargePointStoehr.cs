/*
 * Drives a charge point over Modbus RTU at 19200 baud by reading and writing single holding
 * registers. SetupPolling registers periodic jobs on a scheduler. It adds the firmware, setpoint
 * and status reads only when their events already have subscribers, and it always adds the
 * interruption check. StartPolling and StopPolling then run and halt that scheduler. Each read job
 * turns a register value into an event, and the public setpoint and interruption commands also run
 * through the scheduler's DoOnce. The _cpIsLocked flag, set from the interrupt register or by a
 * successful interrupt write, makes reads skip the device and makes status polling report
 * Interrupted.
 */
using HardwareComponents.Events.ChargePoints;
using HardwareComponentsShared.Events;
using HardwareComponentsShared.Exceptions;
using log4net;
using ModbusCommunicationManager.Settings;
using Schedulers;
using System;
using System.Threading.Tasks;
using Timers;
using UnitValues;
using HardwareComponents.Extensions;
using HardwareComponents.Exceptions;

namespace HardwareComponents.ChargePoints.Implementations
{
    public class ChargePointStoehr : ChargePointCore
    {
        /// <summary>
        /// Holding-register addresses; every access in this class reads or writes exactly one
        /// register at one of these addresses.
        /// </summary>
        private const ushort HardwareVersionRegister = 1;
        private const ushort ChargingStateRegister = 2;
        private const ushort ChargingCurrentRegister = 3;
        private const ushort InterruptStateRegister = 4;
        private const ushort DefaultChargeCurrentRegister = 6;

        /// <summary>
        /// Runs the polling jobs and the DoOnce commands; when no scheduler is passed in, one is
        /// created for the slot and _schedulerOwner is set so that Dispose releases it.
        /// </summary>
        private readonly IScheduler _scheduler;
        private readonly bool _schedulerOwner;
        /// <summary>
        /// True when the interrupt register reads non-zero or after a successful interrupt write;
        /// while set, ReadRegisters skips the device and ReadChargePointStatus reports Interrupted.
        /// </summary>
        private bool _cpIsLocked;

        public ChargePointStoehr(ChargePointParameters p, IScheduler scheduler = null, ITimer connectingTimer = null) : base(p, connectingTimer)
        {
            _scheduler = scheduler ?? new Scheduler(p.Slot.Slot);
            _schedulerOwner = scheduler == null;
        }

        protected override void CheckModbusConnection()
        {
            // Every read and write below goes through this master, so it must be set before
            // polling starts.
            modbusMaster = modbusCommManager.GetModbusRtu(new ModbusSerialSettings(slaveBusyRetryCount: true, baud: SupportedBaudrates.Baud_19200));
            if (modbusMaster == null)
            {
                throw new NullReferenceException("ModbusMaster instance is null");
            }
        }

        /// <summary>
        /// Nothing to rebuild: all communication goes through the RTU master.
        /// </summary>
        public override void ReInitIpConnections()
        {
        }

        public override void CheckComponentAvailability()
        {
            // Always throws, so this charge point can never pass the availability check.
            throw new ComponentNotIdentifiableException("This chargepoint is not supported by e-charge II anymore.");
        }

        protected override void SetupPolling()
        {
            // Each job is added only if its event already has a subscriber at this point, so
            // handlers must be attached before SetupPolling runs; a later subscriber gets no
            // polling for that data.
            if (FirmwareVersionChanged != null)
            {
                _scheduler.Add(ReadFirmwareVersion, TimeSpan.FromSeconds(20));
            }
            if (ChargingCurrentSetpointChanged != null)
            {
                _scheduler.Add(ReadChargingCurrentSetpoint, TimeSpan.FromSeconds(5));
            }
            if (StatusChanged != null || ChargingStateChanged != null || CarConnectionChanged != null)
            {
                _scheduler.Add(ReadChargePointStatus, TimeSpan.FromSeconds(3));
            }
            // Added unconditionally because this job keeps the interrupt register and _cpIsLocked
            // in step, and reads and status reports depend on that flag.
            _scheduler.Add(ReadInterruptionState, TimeSpan.FromSeconds(3));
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

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // An injected scheduler is not disposed here because its owner may still use it.
                if (_schedulerOwner)
                {
                    _scheduler?.Dispose();
                }
                modbusMaster = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// A timeout counts as connection loss; any other failure, including a wrong response
        /// length from ReadRegisters, is recorded as a communication error for that register.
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
                    register
                );
            }
        }

        private ushort[] ReadRegisters(ushort register, ushort len, OnReadException onReadExceptionCallback)
        {
            try
            {
                // While interrupted or locked the device is not polled and null is returned, which
                // each caller treats like a failed read by skipping its event.
                if (Interruption == InterruptionState.Interrupted || _cpIsLocked)
                {
                    Logger.Debug($"Currently Interrupted - skip ReadRegister with register address: {register} with len: {len}");
                    return null;
                }

                ushort[] data = modbusMaster.ReadHoldingRegisters((byte)ClientId, register, len);
                // A missing or short answer becomes an exception so it reaches the same callback
                // as bus errors.
                if (data == null || data.Length != len)
                {
                    throw new InvalidResponseLengthException((uint)len, (uint?)data?.Length);
                }

                // A successful read clears the read error recorded for this register.
                ErrorHandlerDelegates.SetError(
                    ErrorHandler.ErrorToOperationRelationship.Read,
                    ErrorHandler.Errors.FunctionSpecificErrors.NoError,
                    register
                );
                return data;
            }
            catch (Exception e)
            {
                onReadExceptionCallback(register, e);
                return null;
            }
        }

        /// <summary>
        /// Used for the interrupt register because ReadRegisters would skip it while _cpIsLocked is
        /// set, so a released lock could never be seen; retries are off for this call, and every
        /// failure just yields null with no logging or error reporting.
        /// </summary>
        private ushort[] SimpleReadRegisters(ushort register, ushort len)
        {
            using (modbusMaster.WithRetries(0))
            {
                try
                {
                    ushort[] data = modbusMaster.ReadHoldingRegisters((byte)ClientId, register, len);
                    if (data == null || data.Length != len)
                    {
                        return null;
                    }
                    return data;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        private bool WriteRegister(ushort register, ushort value, bool forceAnNoError = false)
        {
            // Writes are refused while disconnected unless forceAnNoError is set, which also
            // suppresses failure logging and error reporting; a successful forced write still
            // clears the write error.
            if (!Connected && !forceAnNoError)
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
                    ErrorHandlerDelegates.SetError(
                        ErrorHandler.ErrorToOperationRelationship.Write,
                        ErrorHandler.Errors.FunctionSpecificErrors.Communication,
                        register
                    );
                }
                return false;
            }

            ErrorHandlerDelegates.SetError(
                ErrorHandler.ErrorToOperationRelationship.Write,
                ErrorHandler.Errors.FunctionSpecificErrors.NoError,
                register
            );
            return true;
        }

        private void ReadFirmwareVersion()
        {
            ushort[] data = ReadRegisters(HardwareVersionRegister, 1, HandleReadException);
            if (data == null)
            {
                return;
            }

            // Example: raw 23 gives major 2, minor 3 and the string "2.3"; raw 105 gives "10.5".
            int majorVersion = data[0] / 10;
            int minorVersion = data[0] % 10;
            string versionString = majorVersion.ToString() + "." + minorVersion.ToString();

            OnFirmwareVersionChanged(new HardwareComponentsShared.Events.FirmwareVersionEventArgs(
                    new HardwareComponentsShared.DataTypes.FirmwareVersion(versionString))
            );
        }

        private void ReadInterruptionState()
        {
            // While this instance is interrupted, 1 is rewritten to the interrupt register on
            // every poll, so a device that dropped the lock is locked again.
            if (Interruption == InterruptionState.Interrupted)
            {
                if (!WriteInterruption(true))
                {
                    Logger.Error("Can't restore interruption state");
                }
                else
                {
                    _cpIsLocked = true;
                }
            }
            else
            {
                // Otherwise the register decides: a non-zero value locks, zero unlocks, and a
                // failed read leaves _cpIsLocked unchanged.
                ushort[] data = SimpleReadRegisters(InterruptStateRegister, 1);
                if (data != null)
                {
                    _cpIsLocked = data[0] != 0;
                }
            }

            // Raised on every poll with the stored Interruption, not with the register value, so a
            // lock set only at the device does not change what is reported.
            OnInterruptionStateChanged(new InterruptionStateEventArgs(Interruption));
        }

        private ChargePointStatus ParseChargePointStatus(ushort state)
        {
            // Only raw values 1 to 4 map to a status; anything else, including 0, becomes Illegal
            // and is logged in hex.
            switch (state)
            {
                case 1:
                    return ChargePointStatus.Available;

                case 2:
                    return ChargePointStatus.PluggedIn;

                case 3:
                    return ChargePointStatus.Charging;

                case 4:
                    return ChargePointStatus.ChargingAndVentilation;

                default:
                    Logger.Error("Invalid state: " + state.ToHexString());
                    return ChargePointStatus.Illegal;
            }
        }

        private void EventChargingState(ChargePointStatus state)
        {
            // Started only for status codes 8 to 10 inclusive; everything else reports Stopped.
            OperatingState operatingState = ((ushort)state >= 8 && (ushort)state < 11)
                ? OperatingState.Started
                : OperatingState.Stopped;
            OnChargingStateChanged(new OperatingStateEventArgs(operatingState));
        }

        private void EventChargingCurrentSetpoint(CurrentValue chargingCurrentSetpoint)
        {
            OnChargingCurrentSetpointChanged(new CurrentEventArgs(chargingCurrentSetpoint));
        }

        private void ReadChargePointStatus()
        {
            // While locked, no register is read; Interrupted is reported as both status and
            // charging state, and no car-connection event is raised.
            if (_cpIsLocked)
            {
                OnStatusChanged(new StatusEventArgs(ChargePointStatus.Interrupted));
                EventChargingState(ChargePointStatus.Interrupted);
                return;
            }

            ushort[] data = ReadRegisters(ChargingStateRegister, 1, HandleReadException);
            if (data == null)
            {
                return;
            }

            ChargePointStatus state = ParseChargePointStatus(data[0]);
            // The numeric status value decides the car connection. Values 6 to 10 mean connected,
            // other values above 2 mean disconnected except Interrupted, and values up to 2 raise
            // no car-connection event.
            if ((ushort)state >= 6 && (ushort)state < 11)
            {
                OnCarConnectionChanged(new CarConnectionEventArgs(CarConnection.Connected));
            }
            else if ((ushort)state > 2 && state != ChargePointStatus.Interrupted)
            {
                OnCarConnectionChanged(new CarConnectionEventArgs(CarConnection.Disconnected));
            }

            OnStatusChanged(new StatusEventArgs(state));
            EventChargingState(state);
        }

        private void ReadChargingCurrentSetpoint()
        {
            ushort[] data = ReadRegisters(ChargingCurrentRegister, 1, HandleReadException);
            if (data == null)
            {
                return;
            }

            // The register holds the setpoint in whole amperes, e.g. raw 16 is 16 A.
            CurrentValue chargingCurrentSetpoint = new Ampere((double)data[0]);
            CurrentValue setPoint = chargingCurrentSetpoint;
            // When PushIntoLimits reports that it changed setPoint, the changed value is written
            // back to the device; otherwise nothing is written.
            if (LoadCurrentLimits.PushIntoLimits(ref setPoint))
            {
                Logger.Info($"Enforcing CurrentSetpoint to ETS ChargeCurrent limit {setPoint}.");
                WriteChargingCurrentSetpoint(setPoint);
            }

            EventChargingCurrentSetpoint(chargingCurrentSetpoint);
        }

        public override async Task SwitchInterruptionState(InterruptionState state)
        {
            // Interruption and _cpIsLocked change only if the register write succeeds, and a write
            // refused because the device is disconnected also counts as a failure.
            await (_scheduler?.DoOnce(() =>
            {
                bool interrupted = state == InterruptionState.Interrupted;
                if (WriteInterruption(interrupted))
                {
                    Interruption = state;
                    _cpIsLocked = interrupted;
                }
                else
                {
                    Logger.Error("Can't set interruption state");
                }
            }) ?? Task.CompletedTask);
        }

        private bool WriteInterruption(bool interrupted)
        {
            // The device is locked with 1 and released with 0.
            return WriteRegister(InterruptStateRegister, (ushort)(interrupted ? 1 : 0));
        }

        private bool WriteDefaultChargeCurrent(bool force = false)
        {
            // The minimum load current limit is truncated to whole amperes, e.g. 6.8 A becomes 6;
            // without a minimum, 6 A is used.
            ushort defaultChargeCurrent = LoadCurrentLimits.Min != null
                ? (ushort)LoadCurrentLimits.Min.AsAmpere
                : (ushort)6;

            return WriteRegister(DefaultChargeCurrentRegister, defaultChargeCurrent, force);
        }

        public override async Task SetChargingCurrentSetpoint(CurrentValue setpoint)
        {
            await (_scheduler?.DoOnce(() =>
            {
                // Accepts 6 A to 32 A inclusive; NaN or anything outside, e.g. 5.9 A, is rejected
                // with a ValueOutOfRange error on the setpoint register and nothing is written.
                if (setpoint.IsNaN || setpoint.AsAmpere < 6 || setpoint.AsAmpere > 32)
                {
                    Logger.Error("ChargingCurrent out of range (<6 or >32): " + setpoint.ToAmpereString());
                    ErrorHandlerDelegates.SetError(
                        ErrorHandler.ErrorToOperationRelationship.Write,
                        ErrorHandler.Errors.FunctionSpecificErrors.ValueOutOfRange,
                        ChargingCurrentRegister
                    );
                }
                else
                {
                    Logger.Info("Set new ChargingCurrent to " + setpoint.ToAmpereString());
                    WriteChargingCurrentSetpoint(setpoint);
                }
            }) ?? Task.CompletedTask);
        }

        private void WriteChargingCurrentSetpoint(CurrentValue setpoint)
        {
            // The register takes whole amperes, so the value is rounded before the write; the
            // write result is not checked.
            WriteRegister(ChargingCurrentRegister, (ushort)setpoint.AsRoundedAmpere);
        }

        public override event EventHandler<StatusEventArgs> StatusChanged;
        public override event EventHandler<CarConnectionEventArgs> CarConnectionChanged;
        public override event EventHandler<OperatingStateEventArgs> ChargingStateChanged;
        public override event EventHandler<CurrentEventArgs> ChargingCurrentSetpointChanged;
        public override event EventHandler<HardwareComponentsShared.Events.FirmwareVersionEventArgs> FirmwareVersionChanged;
        public override event EventHandler<InterruptionStateEventArgs> InterruptionStateChanged;

        /// <summary>
        /// Each trigger invokes its event only when a handler is attached.
        /// </summary>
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

        private void OnFirmwareVersionChanged(HardwareComponentsShared.Events.FirmwareVersionEventArgs e)
        {
            FirmwareVersionChanged?.Invoke(this, e);
        }
    }
}

/*
 * Drives one charge-point slot by routing its incoming signals to an interruption manager and a
 * charging-current manager, then re-raising their output events with the slot number as sender.
 * Configure must run first, and it subscribes store handlers that keep the latest interruption
 * state and current value whether or not the loop is started. Start adds forwarding handlers and
 * replays the stored values so new listeners get the last known state. Stop sets the allowance to
 * NotAllowed and removes the forwarding handlers. Dispose stops the loop, then detaches and
 * disposes both managers.
 */
using System;
using DLM.Interfaces;
using DLM.Events;
using HardwareComponents.ChargePoints;
using log4net;
using UnitValues;
using Timers;
using HardwareComponents.Events;

namespace DLM
{
    public class ChargePointControlLoop : IChargePointControlLoop, IDisposable
    {
        /// <summary>
        /// Generic name until Configure replaces it with one that carries the slot number.
        /// </summary>
        private ILog _logger = LogManager.GetLogger($"{typeof(ChargePointControlLoop).FullName}[<unknown>]: ");
        /// <summary>
        /// Guards _isStarted and the adding and removing of the forwarding handlers in Start and
        /// Stop; the input methods and the replay in Start run without it.
        /// </summary>
        private readonly object _accessLock = new object();
        /// <summary>
        /// Null until Configure; while null, OnChargingCurrentChanged and
        /// OnInterruptionStateChanged log a warning and drop the event.
        /// </summary>
        private uint? _slot;

        private IInterruptionManager _interruptionManager;
        private IChargingCurrentManager _chargingCurrentManager;

        private bool _isStarted;

        /// <summary>
        /// Latest values captured by StoreChargingCurrent and StoreInterruption; null means the
        /// manager has not raised that event yet, so Start has nothing to replay.
        /// </summary>
        private CurrentValue _actualCurrentValue;
        private InterruptionState? _actualInterruption;

        public event EventHandler<ChargingCurrentEventArgs> ChargingCurrentChanged;
        public event EventHandler<ChargingInterruptionStateEventArgs> InterruptionStateChanged;

        /// <summary>
        /// Convenience overload that builds the default managers. The 120 second period is divided
        /// by timeScalingRatio, so a ratio of 2 gives 60 seconds and a ratio of 1 keeps real time.
        /// </summary>
        public void Configure(uint slot, CurrentValue minLimit, CurrentValue maxLimit, double timeScalingRatio)
        {
            Configure
                (
                    slot,
                    new InterruptionManager(slot, new Timer(), timeScalingRatio),
                    new ChargingCurrentManager(slot, minLimit, maxLimit, TimeSpan.FromSeconds(120 / timeScalingRatio))
                );
        }

        public void Configure(uint slot, IInterruptionManager interruptionManager,
            IChargingCurrentManager chargingCurrentManager)
        {
            // Replaces the placeholder logger so later warnings name the slot.
            _logger = LogManager.GetLogger($"{GetType().FullName}[{slot}]: ");

            _slot = slot;

            _interruptionManager = interruptionManager;
            // The store subscription is made here, not in Start, so values produced before Start
            // are still kept for replay.
            _interruptionManager.InterruptionStateChanged += StoreInterruption;

            _chargingCurrentManager = chargingCurrentManager;
            _chargingCurrentManager.ChargingCurrentChanged += StoreChargingCurrent;
        }

        public void Start()
        {
            lock (_accessLock)
            {
                // A second Start returns early without subscribing twice or replaying again.
                if (_isStarted)
                {
                    return;
                }

                if (_chargingCurrentManager == null || _interruptionManager == null)
                {
                    throw new InvalidOperationException("Not configured yet");
                }

                _interruptionManager.InterruptionStateChanged += ForwardInterruption;
                _chargingCurrentManager.ChargingCurrentChanged += ForwardChargingCurrent;

                _isStarted = true;
            }

            // Replays after the lock is released, so listener code does not run while the lock is
            // held.
            if (_actualInterruption != null)
            {
                ForwardInterruption(this, new ChargingInterruptionStateEventArgs(_actualInterruption.Value));
            }

            if (_actualCurrentValue != null)
            {
                ForwardChargingCurrent(this, new ChargingCurrentEventArgs(_actualCurrentValue));
            }
        }

        public void Stop()
        {
            // Runs before the forwarding handlers are removed, so any event the manager raises
            // synchronously in response still reaches listeners. Before Configure the
            // null-conditional makes this a no-op.
            _chargingCurrentManager?.ChargePointAllowanceChanged(Allowance.NotAllowed);

            lock (_accessLock)
            {
                _isStarted = false;

                if (_interruptionManager != null)
                {
                    _interruptionManager.InterruptionStateChanged -= ForwardInterruption;
                }

                if (_chargingCurrentManager != null)
                {
                    _chargingCurrentManager.ChargingCurrentChanged -= ForwardChargingCurrent;
                }
            }
        }

        /// <summary>
        /// Each input method below follows the same pattern: before Configure it logs a warning and
        /// drops the value instead of throwing.
        /// </summary>
        public void KnxInterrupt(InterruptionState interruption)
        {
            if (_interruptionManager == null)
            {
                _logger.Warn($"Configure not called yet. Ignore value '{interruption:G}'");
                return;
            }

            _interruptionManager.KnxInterrupt(interruption);
        }

        public void ErrorStateChanged(ComponentSpecificErrorState value)
        {
            if (_chargingCurrentManager == null)
            {
                _logger.Warn($"Configure not called yet. Ignore value '{value:G}'");
                return;
            }

            _chargingCurrentManager.ErrorStateChanged(value);
        }

        public void OvercurrentWarning(OvercurrentState overcurrentState)
        {
            // Needs both managers, because the warning goes first to the interruption manager and
            // then to the current manager.
            if (_interruptionManager == null || _chargingCurrentManager == null)
            {
                _logger.Warn($"Configure not called yet. Ignore value '{overcurrentState:G}'");
                return;
            }

            _interruptionManager.OvercurrentWarning(overcurrentState);
            _chargingCurrentManager.OvercurrentWarning(overcurrentState);
        }

        public void ChargePointChargingCurrentChanged(CurrentValue currentValue)
        {
            if (_chargingCurrentManager == null)
            {
                _logger.Warn($"Configure not called yet. Ignore value '{currentValue}'");
                return;
            }

            _chargingCurrentManager.ChargePointChargingCurrentChanged(currentValue);
        }

        public void PeakConsumerActiveChanged(bool isConsumerActive)
        {
            if (_chargingCurrentManager == null)
            {
                _logger.Warn($"Configure not called yet. Ignore value '{isConsumerActive}'");
                return;
            }

            _chargingCurrentManager.PeakConsumerActiveChanged(isConsumerActive);
        }

        public void SmartMeterErrorStateChanged(bool hasError)
        {
            if (_chargingCurrentManager == null)
            {
                _logger.Warn($"Configure not called yet. Ignore value '{hasError}'");
                return;
            }

            _chargingCurrentManager.SmartMeterErrorStateChanged(hasError);
        }

        public void ChargePointAllowanceChanged(Allowance allowance)
        {
            if (_chargingCurrentManager == null)
            {
                _logger.Warn($"Configure not called yet. Ignore value '{allowance:G}'");
                return;
            }

            _chargingCurrentManager.ChargePointAllowanceChanged(allowance);
        }

        /// <summary>
        /// The event sender is the boxed slot number, not this instance, so subscribers can tell
        /// the slots apart.
        /// </summary>
        protected virtual void OnChargingCurrentChanged(ChargingCurrentEventArgs args)
        {
            if (_slot == null)
            {
                _logger.Warn($"Configured is not called yet. Ignore value '{args.Value}");
                return;
            }

            ChargingCurrentChanged?.Invoke(_slot.Value, args);
        }

        protected virtual void OnInterruptionStateChanged(ChargingInterruptionStateEventArgs args)
        {
            if (_slot == null)
            {
                _logger.Warn($"Configured is not called yet. Ignore value '{args.Value:G}");
                return;
            }

            InterruptionStateChanged?.Invoke(_slot.Value, args);
        }

        private void ForwardChargingCurrent(object sender, ChargingCurrentEventArgs args)
        {
            OnChargingCurrentChanged(args);
        }

        private void ForwardInterruption(object sender, ChargingInterruptionStateEventArgs args)
        {
            OnInterruptionStateChanged(args);
        }

        /// <summary>
        /// Stays subscribed after Stop and is removed only in Dispose, so values are still recorded
        /// while stopped.
        /// </summary>
        private void StoreChargingCurrent(object sender, ChargingCurrentEventArgs args)
        {
            _actualCurrentValue = args.Value;
        }

        private void StoreInterruption(object sender, ChargingInterruptionStateEventArgs args)
        {
            _actualInterruption = args.Value;
        }

        public void Dispose()
        {
            // Stop runs first, so the current manager receives NotAllowed before it is disposed.
            // Nulling both managers afterwards makes later input calls log a warning and return.
            Stop();

            if (_interruptionManager != null)
            {
                _interruptionManager.InterruptionStateChanged -= StoreInterruption;
                _interruptionManager.Dispose();
                _interruptionManager = null;
            }

            if (_chargingCurrentManager != null)
            {
                _chargingCurrentManager.ChargingCurrentChanged -= StoreChargingCurrent;
                _chargingCurrentManager.Dispose();
                _chargingCurrentManager = null;
            }
        }
    }
}

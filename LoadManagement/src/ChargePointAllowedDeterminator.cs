/*
 * Tracks six blocking conditions for one charge point and reports changes of the combined result.
 * ChargingStateFilter decides which statuses count as ready. Each *Changed method updates one flag
 * under a lock and returns early if the flag is unchanged; otherwise it asks Determine for a
 * callback. Determine returns the event raise as a delegate only when the result differs from the
 * last one, and the caller invokes it after leaving the lock. Configure, or a slot constructor,
 * must supply the slot before any change alters the result, because raising the event requires it.
 */
using System;
using HardwareComponents.ChargePoints;
using LoadManagement.Events;
using LoadManagement.Interfaces;
using log4net;

namespace LoadManagement
{
    /// <summary>
    /// Combines the blocking conditions of one charge point into a single Allowed or NotAllowed state.
    /// The event is raised only when that state changes.
    /// </summary>
    public class ChargePointAllowedDeterminator : IChargePointAllowedDeterminator
    {
        private readonly object _accessLock = new object();
        private ILog _logger;
        /// <summary>
        /// This stays null until Configure or a slot constructor sets it.
        /// </summary>
        private uint? _slot;
        /// <summary>
        /// This starts as null, so the first Determine always reports a state, even NotAllowed.
        /// </summary>
        private Allowance? _lastAllowanceState;

        private bool _evuInterruptionState;
        private bool _hasChargePointError;
        private bool _isInterrupted;
        private bool _isReadingValid;
        private bool _isChargingCompleted;
        private ChargePointStatus _cpStatus;

        public ChargePointAllowedDeterminator()
        {
            // The logger name carries a placeholder until Configure replaces it with the slot. The
            // initial flags give NotAllowed, since Illegal is not a ready status.
            _logger = LogManager.GetLogger(GetType().FullName + "[" + "<unknown>" + "]: ");
            _evuInterruptionState = false;
            _hasChargePointError = false;
            _isInterrupted = false;
            _cpStatus = ChargePointStatus.Illegal;
            _isReadingValid = true;
        }

        public ChargePointAllowedDeterminator(uint slot)
            : this()
        {
            // The flags come from the default constructor; only the slot and logger are set here.
            Configure(slot);
        }

        /// <summary>
        /// This constructor takes the initial state of every condition but does not call Determine,
        /// so nothing is reported until the first change that differs from these values.
        /// </summary>
        public ChargePointAllowedDeterminator(uint slot, bool evuInterruptionState, ComponentSpecificErrorState chargePointErrorState, bool isInterrupted, ChargePointStatus cpStatus, CurrentReadingState readingState, ChargingCompletedState completedState)
        {
            _logger = LogManager.GetLogger(GetType().FullName + "[" + slot + "]: ");
            _slot = slot;
            _evuInterruptionState = evuInterruptionState;
            _hasChargePointError = chargePointErrorState == ComponentSpecificErrorState.Active;
            _isInterrupted = isInterrupted;
            _cpStatus = cpStatus;
            _isReadingValid = readingState == CurrentReadingState.Valid;
            _isChargingCompleted = completedState == ChargingCompletedState.ChargingCompleted;
        }

        public void Configure(uint slot)
        {
            _logger = LogManager.GetLogger(GetType().FullName + "[" + slot + "]: ");
            _slot = slot;
        }

        public void EvuInterruptionStateChanged(bool evuInterruptionState)
        {
            Action callback;

            lock (_accessLock)
            {
                if (_evuInterruptionState == evuInterruptionState)
                {
                    return;
                }

                _logger.Debug($"EVU Interruption state changed to -> {evuInterruptionState}");
                _evuInterruptionState = evuInterruptionState;
                // Determine takes the same lock again. Monitor locks are re-entrant, so this
                // nested acquisition on the same thread does not block.
                callback = Determine();
            }

            // The callback is invoked after the lock is released, so event handlers do not run
            // under this instance's lock.
            callback?.Invoke();
        }

        public void ChargePointErrorStateChanged(ComponentSpecificErrorState chargePointErrorState)
        {
            Action callback;

            lock (_accessLock)
            {
                // Any state other than Active counts as no error.
                var errorStateFlag = chargePointErrorState == ComponentSpecificErrorState.Active;

                if (_hasChargePointError == errorStateFlag)
                {
                    return;
                }

                _logger.Debug($"Charge point error state changed to -> {chargePointErrorState:G}");
                _hasChargePointError = errorStateFlag;
                callback = Determine();
            }

            callback?.Invoke();
        }

        public void InterruptionStateChanged(InterruptionState state)
        {
            Action callback;

            lock (_accessLock)
            {
                var interruptionStateFlag = state == InterruptionState.Interrupted;

                if (_isInterrupted == interruptionStateFlag)
                {
                    return;
                }

                _logger.Debug($"Interruption state changed to -> {state:G}");
                _isInterrupted = interruptionStateFlag;
                callback = Determine();
            }

            callback?.Invoke();
        }

        public void ChargePointStateChanged(ChargePointStatus chargePointStatus)
        {
            Action callback;

            lock (_accessLock)
            {
                if (_cpStatus == chargePointStatus)
                {
                    return;
                }

                _logger.Debug($"Charge point status changed to -> {chargePointStatus:G}");
                ChargingStateFilter.IsChargePointReadyToCharge(chargePointStatus); // throws for an unlisted status before the state changes
                _cpStatus = chargePointStatus;
                callback = Determine();
            }

            callback?.Invoke();
        }

        public void InvalidCurrentStateChanged(CurrentReadingState currentReadingState)
        {
            Action callback;

            lock (_accessLock)
            {
                // Any state other than Valid counts as an invalid reading.
                var readingValidFlag = currentReadingState == CurrentReadingState.Valid;

                if (_isReadingValid == readingValidFlag)
                {
                    return;
                }

                _logger.Debug($"Charge point reading changed to -> {currentReadingState:G}");
                _isReadingValid = readingValidFlag;
                callback = Determine();
            }

            callback?.Invoke();
        }

        public void ChargingCompletedStateChanged(ChargingCompletedState chargingCompletedState)
        {
            Action callback;

            lock (_accessLock)
            {
                var chargingCompletedFlag = chargingCompletedState == ChargingCompletedState.ChargingCompleted;

                if (_isChargingCompleted == chargingCompletedFlag)
                {
                    return;
                }

                _logger.Debug($"Charge point charging completed changed to -> {chargingCompletedState:G}");
                _isChargingCompleted = chargingCompletedFlag;
                callback = Determine();
            }

            callback?.Invoke();
        }

        private Action Determine()
        {
            lock (_accessLock)
            {
                var cpInChargingState = ChargingStateFilter.IsChargePointReadyToCharge(_cpStatus);
                // All six conditions must hold for Allowed. For example, status Charging with a
                // valid reading, no EVU interruption, no error, no interruption and no completed
                // charge gives Allowed. An error turning Active alone flips the result to
                // NotAllowed.
                var cpAllowed = (!_evuInterruptionState
                                 && !_hasChargePointError
                                 && !_isInterrupted
                                 && _isReadingValid
                                 && !_isChargingCompleted
                                 && cpInChargingState)
                    ? Allowance.Allowed
                    : Allowance.NotAllowed;

                // An unchanged overall result yields no callback, so flag changes that keep the
                // same result raise nothing.
                if (cpAllowed == _lastAllowanceState) { return null; }

                _logger.Info($"Allowance changed to -> {cpAllowed:G}");
                _lastAllowanceState = cpAllowed;
                // The lambda captures the value computed here, so the event carries this decision
                // even if another change runs before the lambda is invoked.
                return () => OnChargePointAllowedStateChanged(new ChargePointAllowedEventArgs(cpAllowed));
            }
        }

        public event EventHandler<ChargePointAllowedEventArgs> ChargePointAllowedStateChanged;
        protected virtual void OnChargePointAllowedStateChanged(ChargePointAllowedEventArgs chargePointAllowedEventArgs)
        {
            // By the time this throws, Determine has already recorded the new state. The same
            // state is therefore not raised again after Configure; only the next change reports.
            if (_slot == null)
            {
                _logger.Error("Configured is not called yet - slot empty");
                // ReSharper disable once NotResolvedInText
                throw new InvalidOperationException();
            }
            // The sender is the boxed slot number, not this instance.
            ChargePointAllowedStateChanged?.Invoke(_slot, chargePointAllowedEventArgs);
        }
    }

    public static class ChargingStateFilter
    {
        /// <summary>
        /// Only PluggedIn and the charging states count as ready. A status not listed here
        /// throws, so a new enum member has to be added to this switch.
        /// </summary>
        public static bool IsChargePointReadyToCharge(ChargePointStatus state)
        {
            switch (state)
            {
                case ChargePointStatus.Illegal:
                case ChargePointStatus.Startup:
                case ChargePointStatus.Error:
                case ChargePointStatus.NotAvailable:
                case ChargePointStatus.Terminated:
                case ChargePointStatus.Available:
                case ChargePointStatus.ManualStartupRequired:
                // The Interrupted status counts as not ready, independent of the separate
                // interruption flag in the determinator.
                case ChargePointStatus.Interrupted:
                    return false;
                // PluggedIn counts as ready, so a connected vehicle that has not yet started
                // charging can be allowed.
                case ChargePointStatus.PluggedIn:
                case ChargePointStatus.Charging:
                case ChargePointStatus.ChargingWithReducedCurrent:
                case ChargePointStatus.ChargingAndVentilation:
                    return true;
                default:
                    throw new ArgumentOutOfRangeException(nameof(state), state, null);
            }
        }
    }
}

using System;
using ErrorHandler.Errors;
using ErrorHandler.Events;
using ErrorHandler.Interfaces;
using log4net;

namespace ErrorHandler
{
    /// <summary>
    /// Represents the ErrorHandler of the ChargePoint for global errors. Global errors are initialization errors (cannot be modified
    /// after <see cref="StartEventing"/> has been called) and DLM errors (can be modified also during runtime) as well
    /// as the load management invalid current error (runtime only, but information about the slot is supplied to identify from which slot the problem came)
    /// </summary>
    /// <remarks>
    /// Because the gateway is only a single modul for all ChargePoints, this errorhandler cannot be separated by the slot.
    /// </remarks>
    public class ErrorHandlerGateway : ErrorHandlerBase, IErrorHandlerGateway
    {
        /// <summary>
        /// Unlike the charge-point handler there is one instance and one logger for all slots.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ErrorHandlerGateway).FullName);

        private readonly object _accessLock = new object();

        /// <summary>
        /// Each DLM error is kept separately so that clearing one does not hide another that is
        /// still set.
        /// </summary>
        private struct DlmErrors
        {
            public bool IsSmartMeterTimeoutActive;
            public InvalidCurrentSlots SlotsWithInvalidCurrent;
            public bool IsOvercurrentActive;
        }

        private DlmErrors _dlmErrors = new DlmErrors
        {
            IsSmartMeterTimeoutActive = false,
            SlotsWithInvalidCurrent = InvalidCurrentSlots.None,
            IsOvercurrentActive = false
        };

        public event EventHandler<LoadManagementInvalidCurrentEventArgs> LoadManagementInvalidCurrentChanged;

        /// <inheritdoc />
        public InitialState StartEventing()
        {
            ErrorState lastError;
            lock (_accessLock)
            {
                // Unlike the charge-point handler, a second call throws instead of returning,
                // because the initial state can be reported only once.
                if (isRunning)
                {
                    Logger.Warn("Eventing has already been started. ");
                    throw new InvalidOperationException("Eventing has already been started.");
                }

                isRunning = true;
                lastError = lastSignaledError;
            }

            // Initially signal all error states so that the consumer of these events is aware of some initial
            // error states that were set between the constructor and this function is called.
            OnErrorCurrentlyActiveChanged(new ErrorCurrentlyActiveEventArgs(lastError.IsCurrentlyActive));
            OnLastErrorChanged(new LastErrorEventArgs(lastError.ErrorString));
            OnLedCodeChanged(new LedCodeEventArgs(lastError.LedCode));

            // If the error is not the default state (no error), then there is an initiailzation error in the system
            return lastError.Equals(InitialErrorState)
                ? InitialState.NoError
                : InitialState.HasInitializationError;
        }

        /// <summary>
        /// Starts at 0, so the first initialization error is always accepted, since every one ranks
        /// at least 120.
        /// </summary>
        private int _highestInitializationErrorSeverity = 0;

        /// <inheritdoc />
        public void SetInitializationError(InitializationErrors error)
        {
            lock (_accessLock)
            {
                if (isRunning)
                {
                    Logger.Error(
                        $"{nameof(SetInitializationError)} can only be used during initialization. Ignoring '{error}'");
                    throw new InvalidOperationException($"Cannot set initialization error when running: {error}");
                }

                var currentError = new EChargeError(error);

                // The initialization errors are no counted as an all encompasiing group, but only the most severe one
                // (highest prior-error) is considered.
                if (currentError.Severity <= _highestInitializationErrorSeverity)
                {
                    return;
                }

                _highestInitializationErrorSeverity = currentError.Severity;
                // Written directly without events, because eventing has not started; StartEventing
                // reports it.
                lastSignaledError = currentError.ToErrorState();
            }
        }

        /// <summary>
        ///     Sets the DLM smart meter timeout error
        /// </summary>
        public void SetDlmSmartMeterTimeout()
        {
            ErrorState currentError;
            lock (_accessLock)
            {
                // Setting an already active flag again still recomputes the state, but no event
                // fires if nothing changed.
                _dlmErrors.IsSmartMeterTimeoutActive = true;
                currentError = GetCurrentErrorState();
            }

            SetNewStateAndSignalErrorOnChange(currentError);
        }

        /// <summary>
        ///     Unsets the DLM smart meter timeout error
        /// </summary>
        public void UnsetDlmSmartMeterTimeout()
        {
            ErrorState currentError;
            lock (_accessLock)
            {
                _dlmErrors.IsSmartMeterTimeoutActive = false;
                currentError = GetCurrentErrorState();
            }

            SetNewStateAndSignalErrorOnChange(currentError);
        }

        /// <summary>
        ///     Sets the DLM invalid current error for a specific slot.
        /// </summary>
        /// <remarks>
        /// Setting the error for a specific slot means that there is an error somewhere in the system. However, electric car charging
        /// in other slots can still work normally.
        /// </remarks>
        /// <param name="slot"></param>
        public void SetLoadManagementInvalidCurrent(uint slot)
        {
            ErrorState currentError;
            lock (_accessLock)
            {
                // Only slots 1 to 5 have a bit; any other slot throws before the state is touched
                // and before any event.
                switch (slot)
                {
                    case 1:
                        _dlmErrors.SlotsWithInvalidCurrent |= InvalidCurrentSlots.Slot1;
                        break;
                    case 2:
                        _dlmErrors.SlotsWithInvalidCurrent |= InvalidCurrentSlots.Slot2;
                        break;
                    case 3:
                        _dlmErrors.SlotsWithInvalidCurrent |= InvalidCurrentSlots.Slot3;
                        break;
                    case 4:
                        _dlmErrors.SlotsWithInvalidCurrent |= InvalidCurrentSlots.Slot4;
                        break;
                    case 5:
                        _dlmErrors.SlotsWithInvalidCurrent |= InvalidCurrentSlots.Slot5;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(slot), slot, null);
                }

                currentError = GetCurrentErrorState();
            }

            SetNewStateAndSignalErrorOnChange(currentError);
            // Raised on every call, even if this slot was already marked, unlike the change-only
            // error events.
            OnLoadManagementInvalidCurrentChanged(new LoadManagementInvalidCurrentEventArgs(slot, true));
        }

        /// <summary>
        ///     Unsets the DLM invalid current error for a specific slot.
        /// </summary>
        /// <param name="slot">Charge slot that should be resolved</param>
        public void UnsetLoadManagementInvalidCurrent(uint slot)
        {
            ErrorState currentError;
            lock (_accessLock)
            {
                // Clearing a slot that was not marked is allowed and leaves the other slots' bits
                // unchanged.
                switch (slot)
                {
                    case 1:
                        _dlmErrors.SlotsWithInvalidCurrent &= ~InvalidCurrentSlots.Slot1;
                        break;
                    case 2:
                        _dlmErrors.SlotsWithInvalidCurrent &= ~InvalidCurrentSlots.Slot2;
                        break;
                    case 3:
                        _dlmErrors.SlotsWithInvalidCurrent &= ~InvalidCurrentSlots.Slot3;
                        break;
                    case 4:
                        _dlmErrors.SlotsWithInvalidCurrent &= ~InvalidCurrentSlots.Slot4;
                        break;
                    case 5:
                        _dlmErrors.SlotsWithInvalidCurrent &= ~InvalidCurrentSlots.Slot5;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(slot), slot, null);
                }

                currentError = GetCurrentErrorState();
            }

            SetNewStateAndSignalErrorOnChange(currentError);
            // Raised on every call, even if the slot had no invalid current.
            OnLoadManagementInvalidCurrentChanged(new LoadManagementInvalidCurrentEventArgs(slot, false));
        }

        /// <summary>
        ///     Sets the overcurrent error. The overcurrent error indicates that the electric fuse for the charging station is at
        ///     its maximum.
        /// </summary>
        public void SetOvercurrent()
        {
            ErrorState currentError;
            lock (_accessLock)
            {
                _dlmErrors.IsOvercurrentActive = true;
                currentError = GetCurrentErrorState();
            }

            SetNewStateAndSignalErrorOnChange(currentError);
        }

        /// <summary>
        ///     Unsets the overcurrent error
        /// </summary>
        public void UnsetOvercurrent()
        {
            ErrorState currentError;
            lock (_accessLock)
            {
                _dlmErrors.IsOvercurrentActive = false;
                currentError = GetCurrentErrorState();
            }

            SetNewStateAndSignalErrorOnChange(currentError);
        }

        /// <summary>
        ///     Call this function in a synchronous manner
        /// </summary>
        /// <returns></returns>
        private ErrorState GetCurrentErrorState()
        {
            // The checks follow severity order (90, 80, 70), so the first active flag is the most
            // severe DLM error. Initialization errors are not part of this result, so any DLM
            // change after start replaces them.
            if (_dlmErrors.IsSmartMeterTimeoutActive)
            {
                return new EChargeError(ErrorHandler.Errors.DlmErrors.SmartMeterTimeout).ToErrorState();
            }

            if (_dlmErrors.IsOvercurrentActive)
            {
                return new EChargeError(ErrorHandler.Errors.DlmErrors.OverCurrent).ToErrorState();
            }

            // An invalid current is possible on multiple slots at the same time. In this case only one error state
            // will be recorded ('There is at least one invalid current') and e.g. after resolving one of these errors, there
            // will be no change in the error state because some other slot is still causing the InvalidCurrentError.
            if (_dlmErrors.SlotsWithInvalidCurrent != InvalidCurrentSlots.None)
            {
                return new EChargeError(ErrorHandler.Errors.DlmErrors.InvalidCurrent).ToErrorState();
            }

            // No actual DLM error
            return new ErrorState(false, lastSignaledError.ErrorString, -1);
        }

        /// <summary>
        /// One bit per slot, so several slots can be marked at once and cleared one by one; for
        /// example, slots 1 and 3 give 1 | 4 = 5.
        /// </summary>
        [Flags]
        private enum InvalidCurrentSlots
        {
            None = 0,
            Slot1 = 1,
            Slot2 = 2,
            Slot3 = 4,
            Slot4 = 8,
            Slot5 = 16
        }

        protected virtual void OnLoadManagementInvalidCurrentChanged(LoadManagementInvalidCurrentEventArgs e)
        {
            LoadManagementInvalidCurrentChanged?.Invoke(this, e);
        }
    }
}

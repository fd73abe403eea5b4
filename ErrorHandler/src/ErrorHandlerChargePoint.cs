using System;
using System.Collections.Generic;
using System.Linq;
using ErrorHandler.Events;
using ErrorHandler.Interfaces;
using log4net;

namespace ErrorHandler
{
    /// <summary>
    /// Represents the ErrorHandler for the ChargePoint. Only errors coming from the ChargePoint will
    /// be managed by this errorhandler.
    /// </summary>
    /// <remarks>
    /// Every ChargePoint will have its own instance of <see cref="ErrorHandlerChargePoint"/>,
    /// meaning that for every ChargePoint error handling is independent. I.e. there can be an error active on one ChargePoint,
    /// while the other one is not affected.
    /// </remarks>
    public class ErrorHandlerChargePoint : ErrorHandlerBase, IErrorHandlerChargePoint, IErrorHandlerChargePointCore, IErrorHandlerExternalElectricMeter
    {
        /// <summary>
        /// External-meter errors share the enum with charge-point errors, shifted by 100: a
        /// function-specific value n becomes ChargePointErrorsInternal value n + 100.
        /// </summary>
        private const int ExternalElectricMeterOffset = 100;

        /// <summary>
        /// Keyed by the error hash value, so each source holds at most one error; setting another
        /// error for the same hash replaces it.
        /// </summary>
        private readonly Dictionary<uint, ChargePointErrorsInternal>
            _activeErrors = new Dictionary<uint, ChargePointErrorsInternal>();

        private readonly object _accessLock = new object();

        private readonly ILog _logger;

        /// <summary>
        /// The slot number goes only into the logger name, to tell instances apart in the log.
        /// </summary>
        public ErrorHandlerChargePoint(uint slot)
        {
            _logger = LogManager.GetLogger(GetType().FullName + "[" + slot + "]: ");
        }

        /// <summary>
        /// A second call returns without doing anything, so the initial events go out only once.
        /// </summary>
        public void StartEventing()
        {
            ErrorState lastError;
            lock (_accessLock)
            {
                if (isRunning)
                {
                    return;
                }

                isRunning = true;
                // Copied under the lock so the three initial events describe one consistent state.
                lastError = lastSignaledError;
            }

            // Initially signal all error states so that the consumer of these events is aware of some initial
            // error states that were set between the constructor and this function is called.
            OnErrorCurrentlyActiveChanged(new ErrorCurrentlyActiveEventArgs(lastError.IsCurrentlyActive));
            OnLastErrorChanged(new LastErrorEventArgs(lastError.ErrorString));
            OnLedCodeChanged(new LedCodeEventArgs(lastError.LedCode));
        }

        public void SetChargePointError(ErrorToOperationRelationship relation,
            Errors.FunctionSpecificErrors error, ushort specificIdentifier)
        {
            // The hash is built before the NoError check so that NoError clears exactly the entry
            // an earlier error set for the same relation and identifier.
            var hash = ErrorHasher.GetHash(ErrorHasher.ErrorClass.ChargePoint, relation, specificIdentifier);

            if (error == Errors.FunctionSpecificErrors.NoError)
            {
                ClearError(hash);
                return;
            }

            // Relies on FunctionSpecificErrors and ChargePointErrorsInternal sharing numeric
            // values below the meter offset.
            SetError(hash, (ChargePointErrorsInternal)(ushort)error);
        }
        
        /// <summary>
        /// Set the error <see cref="ChargePointErrorsInternal.ChargePointSpecificError"/>. Only use this function if no other
        /// specific function in <see cref="IErrorHandlerChargePoint"/> and IErrorHandlerChargePointCore fits to the use case.
        /// </summary>
        /// <remarks>
        /// Using this function does not provide a listing of the specific error in the UI, only that the charge point has some
        /// unspecific error.
        /// </remarks>
        public void SetChargePointSpecificError()
        {
            SetError(ErrorHasher.GetHash(Errors.Internal.FunctionUnspecificChargePointErrors.ChargePointSpecificError), ChargePointErrorsInternal.ChargePointSpecificError);
        }

        /// <summary>
        /// Unsets the error <see cref="ChargePointErrorsInternal.ChargePointSpecificError"/>
        /// </summary>
        public void UnsetChargePointSpecificError()
        {
            ClearError(ErrorHasher.GetHash(Errors.Internal.FunctionUnspecificChargePointErrors.ChargePointSpecificError));
        }

        /// <inheritdoc />
        public void SetLoadManagementInvalidCurrentError()
        {
            SetError(ErrorHasher.GetHash(Errors.Internal.FunctionUnspecificChargePointErrors.LoadManagementInvalidCurrent),
                ChargePointErrorsInternal.LoadManagementInvalidCurrent);
        }

        /// <inheritdoc />
        public void UnsetLoadManagementInvalidCurrentError()
        {
            ClearError(ErrorHasher.GetHash(Errors.Internal.FunctionUnspecificChargePointErrors.LoadManagementInvalidCurrent));
        }

        /// <summary>
        /// Set the error <see cref="ChargePointErrorsInternal.WrongChargerFound"/>
        /// </summary>
        public void SetWrongChargerError()
        {
            SetError(ErrorHasher.GetHash(Errors.Internal.FunctionUnspecificChargePointErrors.WrongChargerFound), ChargePointErrorsInternal.WrongChargerFound);
        }

        /// <summary>
        /// Unsets the error <see cref="ChargePointErrorsInternal.WrongChargerFound"/>
        /// </summary>
        public void UnsetWrongChargerError()
        {
            ClearError(ErrorHasher.GetHash(Errors.Internal.FunctionUnspecificChargePointErrors.WrongChargerFound));
        }

        /// <summary>
        /// Set the error <see cref="ChargePointErrorsInternal.NotReachable"/>
        /// </summary>
        public void SetChargePointNotReachableError()
        {
            SetError(ErrorHasher.GetHash(Errors.Internal.FunctionUnspecificChargePointErrors.NotReachable), ChargePointErrorsInternal.NotReachable);
        }

        /// <summary>
        /// Unsets the error <see cref="ChargePointErrorsInternal.NotReachable"/>
        /// </summary>
        public void UnsetChargePointNotReachableError()
        {
            ClearError(ErrorHasher.GetHash(Errors.Internal.FunctionUnspecificChargePointErrors.NotReachable));
        }

        /// <summary>
        /// Set the error <see cref="ChargePointErrorsInternal.Configuration"/>
        /// </summary>
        /// <exception cref="InvalidOperationException">When already after <see cref="StartEventing"/> has been called</exception>
        public void SetChargePointConfigurationError()
        {
            var hash = ErrorHasher.GetHash(Errors.Internal.FunctionUnspecificChargePointErrors.Configuration);
            // This error is set statically for every ChargePoint manually, thus it must be
            // pre-defined for every ErrorHandler instance. Because activeErrors is always
            // initially emptied before running, the error is set manually for each slot to be active
            lock (_accessLock)
            {
                // Because this function changes lastSignaledError directly, it must not be called while events
                // should be signaled
                if (isRunning)
                {
                    throw new InvalidOperationException(
                        $"Calling {nameof(SetChargePointConfigurationError)} is not allowed when already running");
                }

                // Remowever, activeErrors and lastSignaledError are separated. Thus, lastSignaledError must be manually
                // changed to reflect that an error is active. Otherwise, lastSignaledError could generate events for
                // the first error (not this one here), even if the first one has been resolved already.
                AddOrUpdateError(hash, ChargePointErrorsInternal.Configuration);
                // Computed from all active errors, so the stored state shows the most severe one
                // rather than just this configuration error.
                var currentErrorState = GetCurrentErrorState();

                // This bypasses setNewStateAndSignalErrorOnchange() in order to ensure that this function
                // does not show any events when being called. Internally, however eventing has not been started yet,
                // thus all events must be suppressed.
                lastSignaledError = currentErrorState;
            }
        }

        /// <summary>
        /// Set an error that is related to the external electric meter
        /// </summary>
        public void SetExternalElectricMeterError(ErrorToOperationRelationship relation, Errors.FunctionSpecificErrors error, ushort specificIdentifier)
        {
            var hash = ErrorHasher.GetHash(ErrorHasher.ErrorClass.ExternalElectricMeter, relation, specificIdentifier);

            if (error == Errors.FunctionSpecificErrors.NoError)
            {
                ClearError(hash);
                return;
            }

            // Example: a meter error with value n is stored as n + 100, which selects the
            // external-meter entry and its lower severity.
            SetError(hash, (ChargePointErrorsInternal)((ushort)error + ExternalElectricMeterOffset));
        }

        /// <summary>
        /// Set the error <see cref="ChargePointErrorsInternal.ExternalElectricMeterSpecificError"/>. Only use this
        /// function if no other specific function in <see cref="IErrorHandlerExternalElectricMeter"/> fits
        /// to the use case.
        /// </summary>
        /// <remarks>
        /// Using this function does not provide a listing of the specific error in the UI, only that the charge point has some
        /// unspecific error.
        /// </remarks>
        public void SetExternalElectricMeterSpecificError()
        {
            SetError(ErrorHasher.GetHash(Errors.Internal.FunctionUnspecificExternalElectricMeterErrors.ExternalElectricMeterSpecificError),
                ChargePointErrorsInternal.ExternalElectricMeterSpecificError);
        }

        /// <summary>
        /// Unsets the error <see cref="ChargePointErrorsInternal.ExternalElectricMeterSpecificError"/>
        /// </summary>
        public void UnsetExternalElectricMeterSpecificError()
        {
            ClearError(ErrorHasher.GetHash(Errors.Internal.FunctionUnspecificExternalElectricMeterErrors.ExternalElectricMeterSpecificError));
        }

        /// <summary>
        /// Set the error <see cref="ChargePointErrorsInternal.NotReachableExternalElectricMeter"/>
        /// </summary>
        public void SetExternalElectricMeterNotReachableError()
        {
            SetError(ErrorHasher.GetHash(Errors.Internal.FunctionUnspecificExternalElectricMeterErrors.NotReachable), ChargePointErrorsInternal.NotReachableExternalElectricMeter);
        }

        /// <summary>
        /// Unsets the error <see cref="ChargePointErrorsInternal.NotReachableExternalElectricMeter"/>
        /// </summary>
        public void UnsetExternalElectricMeterNotReachableError()
        {
            ClearError(ErrorHasher.GetHash(Errors.Internal.FunctionUnspecificExternalElectricMeterErrors.NotReachable));
        }

        /// <summary>
        /// Set the error <see cref="ChargePointErrorsInternal.ConfigurationExternalElectricMeter"/>. This error is set
        /// only in a specific situation and has no respective Unset-function.
        /// </summary>
        /// <remarks>This error can also be set if the use case does not use an external electric meter.
        /// In that case the electric meter is implicitly configured even if it is not required.</remarks>
        /// <exception cref="InvalidOperationException">When already after <see cref="StartEventing"/> has been called</exception>
        public void SetExternalElectricMeterConfigurationError()
        {
            var hash = ErrorHasher.GetHash(Errors.Internal.FunctionUnspecificExternalElectricMeterErrors.Configuration);
            // This error is set statically for every ChargePoint manually, thus it must be
            // pre-defined for every ErrorHandler instance. Because activeErrors is always
            // initially emptied before running, the error is set manually for each slot to be active
            lock (_accessLock)
            {
                // Because this function changes lastSignaledError directly, it must not be called while events
                // should be signaled
                if (isRunning)
                {
                    throw new InvalidOperationException(
                        $"Calling {nameof(SetExternalElectricMeterConfigurationError)} is not allowed when already running");
                }

                // Remowever, activeErrors and lastSignaledError are separated. Thus, lastSignaledError must be manually
                // changed to reflect that an error is active. Otherwise, lastSignaledError could generate events for
                // the first error (not this one here), even if the first one has been resolved already.
                AddOrUpdateError(hash, ChargePointErrorsInternal.ConfigurationExternalElectricMeter);
                var currentErrorState = GetCurrentErrorState();

                // This bypasses setNewStateAndSignalErrorOnchange() in order to ensure that this function
                // does not show any events when being called. Internally, however eventing has not been started yet,
                // thus all events must be suppressed.
                lastSignaledError = currentErrorState;
            }
        }

        /// <summary>
        /// Changes the current active error state for a unique identifier (<paramref name="uniqueHash"/>). This
        /// function does not differenciate between two unique identifiers (generics) and is thus only suitable
        /// for use cases where exactly one error should be active.
        /// </summary>
        /// <remarks>Call this function in a synchronous manner (no synchronization is done internally).</remarks>
        /// <param name="uniqueHash">Unique identifier of the error</param>
        /// <param name="error">Error that should be set for this instance</param>
        private void AddOrUpdateError(ErrorHasher.ErrorHash uniqueHash, ChargePointErrorsInternal error)
        {
            // Overwrites rather than throwing on a duplicate hash; Dictionary.Add alone would
            // throw when the same source reports again.
            if (_activeErrors.ContainsKey(uniqueHash.Value))
            {
                _activeErrors[uniqueHash.Value] = error;
            }
            else
            {
                _activeErrors.Add(uniqueHash.Value, error);
            }
        }
        
        private void SetError(ErrorHasher.ErrorHash uniqueHash, ChargePointErrorsInternal error)
        {
            ErrorState currentErrorState;
            lock (_accessLock)
            {
                // A repeated identical error is logged at Debug, and only a new or changed error
                // at Info, to keep repeated reports out of the Info log.
                if (_activeErrors.ContainsKey(uniqueHash.Value) && _activeErrors[uniqueHash.Value] == error)
                {
                    _logger.Debug($"Set error {error} ({uniqueHash})");
                }
                else
                {
                    _logger.Info($"Set error {error} ({uniqueHash})");
                }

                AddOrUpdateError(uniqueHash, error);
                // State is computed while the short-lived error is still in the dictionary, so it
                // can be signalled once before it is dropped.
                currentErrorState = GetCurrentErrorState();

                // Operation currently not possible and value out of range errors are not considered to be active. These states are only set for a short time and indicate temporary issues only. Thus ignoring them here.
                if (error == ChargePointErrorsInternal.ValueOutOfRange || error == ChargePointErrorsInternal.OperationCurrentlyNotPossible)
                {
                    _activeErrors.Remove(uniqueHash.Value);
                }
            }
            // Called outside _accessLock; the base class takes its own lock for the comparison.
            SetNewStateAndSignalErrorOnChange(currentErrorState, uniqueHash);
        }

        private void ClearError(ErrorHasher.ErrorHash uniqueHash)
        {
            ErrorState currentErrorState;
            lock (_accessLock)
            {
                // Clearing an unknown hash is allowed: nothing is logged, but the state is still
                // recomputed and signalled if it changed.
                if (_activeErrors.Remove(uniqueHash.Value))
                {
                    _logger.Info($"Clear error ({uniqueHash:X4})");
                }

                currentErrorState = GetCurrentErrorState();
            }

            SetNewStateAndSignalErrorOnChange(currentErrorState, uniqueHash);
        }

        /// <summary>
        /// Calls this function in a synchronous manner
        /// </summary>
        /// <returns></returns>
        private ErrorState GetCurrentErrorState()
        {
            // With no active errors, the flag goes to false and the LED to -1, but the text of the
            // last error is kept; no text-change event fires on clear.
            if (_activeErrors.Count == 0)
            {
                return new ErrorState(false, lastSignaledError.ErrorString, -1);
            }

            // Iterate all active errors. Check if there is one that is worse than the currently known one
            var errorList =
                _activeErrors.Select(entry => new EChargeError(entry.Value))
                    .ToList();

            // Max uses CompareTo, so the highest severity wins, and among equal severities the
            // first one enumerated is kept.
            var maxPriorityError = errorList.Max();

            return maxPriorityError.ToErrorState();
        }
    }
}

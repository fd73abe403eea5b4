/*
 * Forwards external electric meter errors to the charge point error handler given at construction.
 * The function-specific overload passes relation, error and identifier through unchanged. The
 * unspecific overloads map each of the two handled enum values onto a dedicated set or unset call
 * on the handler.
 */
using ErrorHandler;
using ErrorHandler.Errors.ExternalElectricMeter;
using ErrorHandler.Interfaces;
using System;
using Errors = ErrorHandler.Errors;

namespace EChargeIIApp
{
    public class ExternalElectricMeterErrorDelegate : IExternalElectricMeterErrorDelegate
    {
        private readonly IErrorHandlerChargePoint _errorHandler;

        public ExternalElectricMeterErrorDelegate(IErrorHandlerChargePoint errorHandler)
        {
            _errorHandler = errorHandler;
        }

        public void SetError(
            ErrorToOperationRelationship relation,
            Errors.FunctionSpecificErrors error,
            ushort externalElectricMeterSpecificIdentifier)
        {
            _errorHandler.SetExternalElectricMeterError(relation, error, externalElectricMeterSpecificIdentifier);
        }

        public void SetError(FunctionUnspecificErrors error)
        {
            // Only NotReachable and ComponentSpecificError map to handler calls. Any other enum
            // value throws ArgumentOutOfRangeException, so a new enum member needs a case here and
            // in UnsetError.
            switch (error)
            {
                case FunctionUnspecificErrors.NotReachable:
                    _errorHandler.SetExternalElectricMeterNotReachableError();
                    break;
                case FunctionUnspecificErrors.ComponentSpecificError:
                    _errorHandler.SetExternalElectricMeterSpecificError();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }

        public void UnsetError(FunctionUnspecificErrors error)
        {
            // Mirrors SetError case for case, so an error that was set is cleared with the same
            // enum value.
            switch (error)
            {
                case FunctionUnspecificErrors.NotReachable:
                    _errorHandler.UnsetExternalElectricMeterNotReachableError();
                    break;
                case FunctionUnspecificErrors.ComponentSpecificError:
                    _errorHandler.UnsetExternalElectricMeterSpecificError();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }
    }
}

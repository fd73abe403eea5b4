/*
 * Passes charge point core errors on to a charge point error handler. Function-specific errors go
 * through unchanged with their relation and identifier. Each of the three function-unspecific
 * kinds maps to its own set call and its own unset call on the handler. Any other unspecific value
 * throws ArgumentOutOfRangeException before the handler is called.
 */
using System;
using ErrorHandler;
using ErrorHandler.Errors;
using ErrorHandler.Errors.ChargePointCore;
using ErrorHandler.Interfaces;

namespace EChargeIIApp
{
    public class ChargePointErrorDelegate : IChargePointCoreErrorDelegate
    {
        private readonly IErrorHandlerChargePoint _errorHandler;

        /// <summary>
        /// The handler is stored as given, and every method calls into it, so a null handler fails
        /// on the first error report rather than here.
        /// </summary>
        public ChargePointErrorDelegate(IErrorHandlerChargePoint errorHandler)
        {
            _errorHandler = errorHandler;
        }

        public void SetError(ErrorToOperationRelationship relation, FunctionSpecificErrors error, ushort chargePointSpecificIdentifier)
        {
            _errorHandler.SetChargePointError(relation, error, chargePointSpecificIdentifier);
        }

        public void SetError(FunctionUnspecificErrors error)
        {
            switch (error)
            {
                case FunctionUnspecificErrors.WrongComponentFound:
                    _errorHandler.SetWrongChargerError();
                    break;
                case FunctionUnspecificErrors.NotReachable:
                    _errorHandler.SetChargePointNotReachableError();
                    break;
                case FunctionUnspecificErrors.ComponentSpecificError:
                    _errorHandler.SetChargePointSpecificError();
                    break;
                default:
                    // Reached for any enum value outside the three handled kinds, such as an
                    // integer cast to the enum that names no member.
                    throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }

        public void UnsetError(FunctionUnspecificErrors error)
        {
            switch (error)
            {
                case FunctionUnspecificErrors.WrongComponentFound:
                    _errorHandler.UnsetWrongChargerError();
                    break;
                case FunctionUnspecificErrors.NotReachable:
                    _errorHandler.UnsetChargePointNotReachableError();
                    break;
                case FunctionUnspecificErrors.ComponentSpecificError:
                    _errorHandler.UnsetChargePointSpecificError();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(error), error, null);
            }
        }
    }
}

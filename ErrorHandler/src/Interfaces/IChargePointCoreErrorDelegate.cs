/*
 * Charge point error reporting: specific errors carry a relation and identifier and have no unset,
 * while unspecific ones can be set and cleared.
 */
using ErrorHandler.Errors;
using ErrorHandler.Errors.ChargePointCore;
using System;

namespace ErrorHandler.Interfaces
{
    public interface IChargePointCoreErrorDelegate
    {
        void SetError(ErrorToOperationRelationship relation, FunctionSpecificErrors error, UInt16 specificIdentifier);

        void SetError(FunctionUnspecificErrors error);

        void UnsetError(FunctionUnspecificErrors error);
    }
}

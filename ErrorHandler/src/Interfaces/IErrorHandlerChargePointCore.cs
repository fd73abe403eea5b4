/*
 * Charge point error entry points: a relation-based setter, set/unset pairs for specific,
 * wrong-charger and not-reachable errors, and a configuration setter with no matching unset.
 */
using ErrorHandler.Errors;
using System;

namespace ErrorHandler.Interfaces
{
    public interface IErrorHandlerChargePointCore
    {
        void SetChargePointError(ErrorToOperationRelationship relation, FunctionSpecificErrors error, UInt16 specificIdentifier);

        void SetChargePointSpecificError();

        void UnsetChargePointSpecificError();

        void SetWrongChargerError();

        void UnsetWrongChargerError();

        void SetChargePointNotReachableError();

        void UnsetChargePointNotReachableError();

        void SetChargePointConfigurationError();
    }
}

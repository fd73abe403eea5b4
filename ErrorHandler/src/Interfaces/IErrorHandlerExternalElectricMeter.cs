/*
 * The meter counterpart of the charge point interface: a relation-based setter, set/unset pairs
 * for specific and not-reachable errors, and a configuration setter without an unset.
 */
using ErrorHandler.Errors;
using System;

namespace ErrorHandler.Interfaces
{
    public interface IErrorHandlerExternalElectricMeter
    {
        void SetExternalElectricMeterError(ErrorToOperationRelationship relation, FunctionSpecificErrors error, UInt16 specificIdentifier);

        void SetExternalElectricMeterSpecificError();

        void UnsetExternalElectricMeterSpecificError();

        void SetExternalElectricMeterNotReachableError();

        void UnsetExternalElectricMeterNotReachableError();

        void SetExternalElectricMeterConfigurationError();
    }
}

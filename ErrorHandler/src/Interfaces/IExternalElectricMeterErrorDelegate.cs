/*
 * Meter error reporting: relation-based errors have no unset, while unspecific meter errors (codes
 * 102 and 106) can be set and cleared.
 */
using ErrorHandler.Errors;
using System;

namespace ErrorHandler.Interfaces
{
    public interface IExternalElectricMeterErrorDelegate
    {
        void SetError(ErrorToOperationRelationship relation, FunctionSpecificErrors error, UInt16 specificIdentifier);

        void SetError(Errors.ExternalElectricMeter.FunctionUnspecificErrors error);

        void UnsetError(Errors.ExternalElectricMeter.FunctionUnspecificErrors error);
    }
}

/*
 * Meter errors without an operation relation; the values match ChargePointErrorsInternal's 102 and
 * 106.
 */
namespace ErrorHandler.Errors.ExternalElectricMeter
{
    public enum FunctionUnspecificErrors
    {
        NotReachable = 102,
        ComponentSpecificError = 106
    }
}

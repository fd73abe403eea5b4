/*
 * Charge point errors reported without relation or identifier; these can also be unset.
 */
namespace ErrorHandler.Errors.ChargePointCore
{
    public enum FunctionUnspecificErrors
    {
        WrongComponentFound = 1,
        NotReachable = 2,
        ComponentSpecificError = 6
    }
}

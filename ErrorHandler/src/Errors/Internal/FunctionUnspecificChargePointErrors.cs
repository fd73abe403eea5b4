/*
 * Codes that ErrorHasher writes into the lower two bytes of fixed-marker charge point hashes.
 */
namespace ErrorHandler.Errors.Internal
{
    public enum FunctionUnspecificChargePointErrors
    {
        Configuration = 1,
        NotReachable = 2,
        ChargePointSpecificError = 3,
        WrongChargerFound = 4,
        LoadManagementInvalidCurrent = 5,
    }
}

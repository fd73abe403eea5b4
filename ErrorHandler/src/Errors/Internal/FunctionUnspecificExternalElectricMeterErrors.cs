/*
 * Codes that ErrorHasher writes into the lower half of meter hashes.
 */
namespace ErrorHandler.Errors.Internal
{
    public enum FunctionUnspecificExternalElectricMeterErrors
    {
        Configuration = 1,
        NotReachable = 2,
        ExternalElectricMeterSpecificError = 3,
    }
}

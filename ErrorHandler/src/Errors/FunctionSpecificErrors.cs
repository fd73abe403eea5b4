/*
 * Errors reported together with a read, write or parse relation and an identifier.
 */
namespace ErrorHandler.Errors
{
    public enum FunctionSpecificErrors
    {
        NoError = 0,
        Communication = 3,
        OperationCurrentlyNotPossible = 4,
        ValueOutOfRange = 5
    }
}

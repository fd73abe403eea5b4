/*
 * Codes for smart meter timeout, invalid current and overcurrent, with zero meaning none.
 */
namespace ErrorHandler.Errors
{
    public enum DlmErrors
    {
        NoError = 0,
        SmartMeterTimeout = 1,
        InvalidCurrent = 2,
        OverCurrent = 3
    }
}

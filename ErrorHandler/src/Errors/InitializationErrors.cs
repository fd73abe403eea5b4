/*
 * Startup errors for SetInitializationError; zero is NoChargerConfigured, so the enum's default
 * value means no charger is configured.
 */
namespace ErrorHandler.Errors
{
    public enum InitializationErrors
    {
        NoChargerConfigured = 0,
        ChargerConfigInvalid = 1,
        ExternalElectricMeterConfigInvalid = 2,
        DynamicLoadManagementMissingAssociation = 3,
        DynamicLoadManagementMaxCurrentTooLow = 4,
        ContactSupport = 5
    }
}

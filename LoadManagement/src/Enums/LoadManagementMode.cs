/*
 * Selects between the dynamic and static smart meter logics that SmartMeterManager.Configure
 * builds.
 */
namespace LoadManagement.Enums
{
    public enum LoadManagementMode
    {
        Dynamic,
        Static
    }
}

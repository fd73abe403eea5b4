/*
 * Life state reported by monitoring; Dead is the default, zero, value.
 */
namespace LoadManagement.Events
{
    public enum SmartMeterState
    {
        Dead,

        Alive
    }
}

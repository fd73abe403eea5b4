/*
 * Two-valued state carried by ChargePointAllowedEventArgs and passed to distributor inputs.
 */
namespace LoadManagement.Events
{
    public enum Allowance
    {
        Allowed,

        NotAllowed,
    }
}

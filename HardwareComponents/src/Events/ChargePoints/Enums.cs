/*
 * Phase states for events: both enums use 1 and 3 for the phase counts, and SelectablePhasesState
 * adds the values 4 and 5.
 */
namespace HardwareComponents.Events.ChargePoints
{
    public enum ContactorState : ushort
    {
        P1 = 0x01,
        P3 = 0x03
    }

    public enum SelectablePhasesState : ushort
    {
        P1 = 0x01,
        P3 = 0x03,

        SwitchingToP1 = 0x04,
        SwitchingToP3 = 0x05
    }
}

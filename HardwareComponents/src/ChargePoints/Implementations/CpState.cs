/*
 * Assigns ushort codes to the CpState names: A1 to F use 10 to 15, and A2 to D2 use 26 to 29.
 */
namespace HardwareComponents.ChargePoints.Implementations
{
    public enum CpState : ushort
    {
        Init = 0,
        A1 = 10,
        B1 = 11,
        C1 = 12,
        D1 = 13,
        E = 14,
        F = 15,
        A2 = 26,
        B2 = 27,
        C2 = 28,
        D2 = 29
    }
}

namespace HardwareComponentsShared.DataTypes
{
    /// <summary>
    /// Die drei Phasen eines Drehstromanschlusses.
    /// </summary>
    public enum Phase
    {
        L1,
        L2,
        L3
    }
}

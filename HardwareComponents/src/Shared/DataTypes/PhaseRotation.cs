namespace HardwareComponentsShared.DataTypes
{
    /// <summary>
    /// Phasendrehung zwischen Hausanschluss und Zähler, wie sie ElectricMeterWithPhaseRotation
    /// abbildet. L123 ist der unverdrehte Anschluss.
    /// </summary>
    public enum PhaseRotation
    {
        L123,
        L231,
        L321
    }
}

using System;

namespace HardwareComponentsShared
{
    /// <summary>
    /// Zeitquelle für Energieberechnungen (z. B. in Simulationen); null heißt: die Uhr des Systems.
    /// </summary>
    public interface ITimeStampSource
    {
        DateTime Now { get; }
    }
}

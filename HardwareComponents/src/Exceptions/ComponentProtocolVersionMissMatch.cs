using System;

namespace HardwareComponentsShared.Exceptions
{
    /// <summary>
    /// Die Komponente antwortet, aber mit einer Protokollversion, die eine konfigurierte Funktion
    /// nicht unterstützt; ModbusConnector behandelt sie wie eine nicht identifizierbare Komponente.
    /// </summary>
    [Serializable]
    public class ComponentProtocolVersionMissMatch : ComponentNotIdentifiableException
    {
        public ComponentProtocolVersionMissMatch(string message) : base(message)
        {
        }
    }
}

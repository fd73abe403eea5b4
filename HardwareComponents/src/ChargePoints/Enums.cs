/*
 * Declares the states, phase selections, status codes and error flags used by the charge point
 * code. The numeric value of SelectablePhases is the phase count that SocketSpecific writes to and
 * reads from a single register. The order of the ChargePointStatus members is relied on by range
 * comparisons.
 */
namespace HardwareComponents.ChargePoints
{
    public enum TemperatureWarning
    {
        Off,
        On
    }

    public enum ChargingCompletedState
    {
        ChargingCompleted,
        ChargingActive
    }

    public enum InterruptionState
    {
        Interrupted,
        Continued
    }

    /// <summary>Readonly operating state (wallbox state)</summary>
    public enum OperatingState
    {
        Stopped,
        Started
    }

    /// <summary>Readonly operating state (wallbox state) in form of 'Unknown', 'Active' and 'Inactive'</summary>
    public enum MonitoringOperatingState
    {
        Unknown,
        Active,
        Inactive
    }

    public enum SelectablePhases : ushort // Register value range is UInt16
    {
        P1 = 0x01,
        P3 = 0x03
    }

    public enum CarConnection
    {
        Disconnected,
        Connected,
        Unknown
    }

    /// <summary>
    /// The order matters because SocketSpecific counts every value from Charging up to, but not
    /// including, Interrupted as charging. A member inserted between those two changes that result.
    /// </summary>
    public enum ChargePointStatus : ushort
    {
        Illegal,
        Startup,
        Error,
        NotAvailable,
        Terminated,
        Available,
        PluggedIn,
        ManualStartupRequired,
        Charging,
        ChargingWithReducedCurrent,
        /// <summary>Charging with aerating</summary>
        ChargingAndVentilation,
        Interrupted
    }

    public enum GridInterruptionType : byte
    {
        Interrupt0A,
        Interrupt6A
    }

    public enum ComponentSpecificErrorState
    {
        Inactive,
        Active
    }
}

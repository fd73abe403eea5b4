using System;

namespace ErrorHandler
{
    /// <summary>
    /// Meter errors use the charge point value plus 100, for example NotReachable 2 and 102, and
    /// Configuration 99 and 199. This keeps the two kinds apart when they share one UInt16 range.
    /// New entries must follow the same offset and must not reuse an existing value.
    /// </summary>
    public enum ChargePointErrorsInternal : UInt16
    {
        NoError = 0,
        WrongChargerFound = 1,
        NotReachable = 2,
        Communication = 3,
        OperationCurrentlyNotPossible = 4,
        ValueOutOfRange = 5,
        ChargePointSpecificError = 6,
        Configuration = 99,

        /// <summary>Added to correlate with chargepoint configuration error</summary>
        ConfigurationExternalElectricMeter = 199,

        /// <summary>Added to correlate wrong enum type passed that would otherwise have been interpreted as "not reachable"</summary>
        NotReachableExternalElectricMeter = 102,

        /// <summary>Added to correlate wrong enum type passed that would otherwise have been interpreted as "communication"</summary>
        CommunicationExternalElectricMeter = 103,

        /// <summary>Added to correlate wrong enum type passed that would otherwise have been interpreted as "specific error"</summary>
        ExternalElectricMeterSpecificError = 106,

        /// <summary>Added to correlate with load management invalid current error.</summary>
        LoadManagementInvalidCurrent = 200
    }
    /// <summary>
    /// These values are added to an ErrorHasher.ErrorClass to form the hash's high word, so each
    /// relation gives a distinct prefix within a class.
    /// </summary>
    public enum ErrorToOperationRelationship
    {
        Read = 1,
        Write = 2,
        Parse = 3
    }
}

namespace CyvaBex
{
    /// <summary>
    /// Result of writing a value through the native host
    /// </summary>
    enum NativeHostWriteValueResponse
    {
        None = 0,
        CommunicationDisabled,
        InvalidCO,
        IncompatibleType,
        InvalidKnxEncoding
    };

    /// <summary>
    /// Type of a message to/from ISCApp
    /// </summary>
    public enum MsgType
    {
        /// <summary>
        /// The numeric value is sent as the first character of each datagram, so values must stay
        /// single digits and match the connector service.
        /// </summary>
        None = 0,
        Response,
        Request,
        Status
    };
}

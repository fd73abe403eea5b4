namespace HardwareComponentsShared.Interfaces.Decoders
{
    /// <summary>
    /// Interface for decoding Measurements from raw register values 
    /// Decoder is needed to support many different ModbusImplementations that may be vendor-specific
    /// (i.e If a "0" may mean "charging completed" on vendor X whereas it might indicate "DisconnectedFromGrid" on vendor Y)
    /// </summary>
    public interface IElectricMeterValueDecoder
    {
        /// <summary>
        /// Number of 16-bit registers ParseValue expects in its input.
        /// </summary>
        ushort RegisterSize { get; }
        double ParseValue(ushort[] registerValues);
    }
}

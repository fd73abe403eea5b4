/*
 * Declares a decoder that turns raw register words into a double and lists the register sizes it
 * supports.
 */
using System.Collections.Generic;

namespace HardwareComponents.Interfaces.Decoders
{
    public interface IValueDecoderEngine
    {
        List<int> SupportedRegisterSizes { get; }

        double Decode(ushort[] registerValues);
    }
}

/*
 * Holds four 32-bit fault values, the first required and the others defaulting to zero, and prints
 * each one as fixed-width hex. Two instances are equal exactly when all four values match, and the
 * hash mixes all four values in order.
 */
using System;

namespace HardwareComponents.ChargePoints;

public class FaultState
{
    public FaultState(UInt32 info1, UInt32 info2 = 0, UInt32 info3 = 0, UInt32 info4 = 0)
    {
        _info1 = info1;
        _info2 = info2;
        _info3 = info3;
        _info4 = info4;
    }
    
    private readonly UInt32 _info1;
    private readonly UInt32 _info2;
    private readonly UInt32 _info3;
    private readonly UInt32 _info4;

    /// <summary>
    /// Uppercase hex padded to eight digits, so 255 gives "0x000000FF".
    /// </summary>
    public string Info1AsString => $"0x{_info1:X8}";

    public string Info2AsString => $"0x{_info2:X8}";

    public string Info3AsString => $"0x{_info3:X8}";

    public string Info4AsString => $"0x{_info4:X8}";

    public override string ToString()
    {
        return $"1:{Info1AsString},2:{Info2AsString},3:{Info3AsString},4:{Info4AsString}";
    }

    public override bool Equals(object obj)
    {
        var item = obj as FaultState;

        if (item == null)
        {
            return false;
        }

        return _info1 == item._info1
               && _info2 == item._info2 && _info3 == item._info3 && _info4 == item._info4;
    }

    public override int GetHashCode()
    {
        // unchecked lets the multiplications wrap instead of throwing when overflow checking is
        // enabled.
        unchecked
        {
            return (((-324166420 * -1521134295 + _info1.GetHashCode()) * -1521134295 + _info2.GetHashCode()) * -1521134295 +
                    _info3.GetHashCode()) * -1521134295 + _info4.GetHashCode();
        }
    }
}

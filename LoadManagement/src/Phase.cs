/*
 * Phase number limited to 1..3 and implicitly convertible to and from uint. Converting an
 * out-of-range value such as 4u throws ArgumentOutOfRangeException, and ToString gives "L2" for
 * phase 2.
 */
using System;

namespace LoadManagement
{
    public class Phase
    {
        public static readonly byte Min = 1;
        public static readonly byte Max = 3;
        
        public byte Value { get; }
        
        public Phase(uint value)
        {
            if (value < Min || value > Max)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, $"value {value} is not in allowed range [{Min}..{Max}]");
            }

            Value = (byte) value;
        }

        public static implicit operator uint(Phase phaseNumber)
        {
            return phaseNumber.Value;
        }
        
        public static implicit operator Phase(uint rawValue)
        {
            return new Phase(rawValue);
        }

        public override string ToString()
        {
            return $"L{Value}";
        }
    }
}

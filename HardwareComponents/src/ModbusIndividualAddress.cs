/*
 * Holds a Modbus slave address limited to 1..255, so both constructors refuse 0, and converts
 * implicitly to byte and from int.
 */
using System;
namespace HardwareComponents
{
    public class ModbusIndividualAddress
    {
        public static readonly byte Min = 1;
        public static readonly byte Max = 255;

        private byte _value;

        public byte Value => _value;

        public ModbusIndividualAddress(byte value)
        {
            if (value < Min || value > Max)
                throw new ArgumentOutOfRangeException(nameof(value), value,
                    $"value {value} is not in allowed range {Min} to {Max}");
            _value = value;
        }

        public ModbusIndividualAddress(int value)
        {
            // The range check runs on the int before the cast, so 256 throws rather than wrapping
            // to 0.
            if (value < Min || value > Max)
                throw new ArgumentOutOfRangeException(nameof(value), value,
                    $"value {value} is not in allowed range {Min} to {Max}");
            _value = (byte) value;
        }

        public static implicit operator byte(ModbusIndividualAddress addr)
        {
            return addr.Value;
        }

        /// <summary>
        /// Goes through the checking constructor, so assigning an out-of-range int such as 300
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public static implicit operator ModbusIndividualAddress(int rawValue)
        {
            return new ModbusIndividualAddress(rawValue);
        }

        public override string ToString()
        {
            return $"SlaveAddr: {Value}";
        }


    }
}

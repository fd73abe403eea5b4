/*
 * Builds four-byte error hashes: the lower two bytes hold an identifier or error code, and the
 * upper two hold an operation class or fixed bytes. The result is read back as one UInt32 or as a
 * hex pair.
 */
using ErrorHandler.Errors.Internal;
using System;

namespace ErrorHandler
{
    public class ErrorHasher
    {
        public enum ErrorClass
        {
            ChargePoint = 0,
            ExternalElectricMeter = 100
        }

        public static ErrorHash GetHash(ErrorClass errorClass, ErrorToOperationRelationship relation, UInt16 identifier)
        {
            // Sums the enum values, e.g. ExternalElectricMeter (100) plus Write (2) gives 102,
            // which goes into bytes 2 and 3 after the identifier.
            var operationClass = (UInt16)((Int32)relation + (Int32)errorClass);
            var bytes = new Byte[4];
            BitConverter.GetBytes(identifier).CopyTo(bytes, 0);
            BitConverter.GetBytes(operationClass).CopyTo(bytes, 2);

            return new ErrorHash(bytes);
        }

        public static ErrorHash GetHash(FunctionUnspecificChargePointErrors error)
        {
            // The upper bytes are fixed; only bytes 0 and 1 are overwritten with the error code.
            var bytes = new Byte[] { 0x00, 0x00, 0x04, 0x00 };
            BitConverter.GetBytes((UInt16)error).CopyTo(bytes, 0);

            return new ErrorHash(bytes);
        }

        public static ErrorHash GetHash(FunctionUnspecificExternalElectricMeterErrors error)
        {
            var bytes = new Byte[] { 0x00, 0x00, 0x68, 0x00 };
            BitConverter.GetBytes((UInt16)error).CopyTo(bytes, 0);

            return new ErrorHash(bytes);
        }

        public readonly struct ErrorHash
        {
            private readonly Byte[] _bytes;

            internal ErrorHash(Byte[] bytes)
            {
                // Rejects any other length, so Value and ToString can read four bytes.
                if (bytes.Length != 4)
                {
                    throw new ArgumentException("Array must be 4 bytes long");
                }

                _bytes = bytes;
            }

            public UInt32 Value => BitConverter.ToUInt32(_bytes, 0);

            public override String ToString()
            {
                // Prints the upper half, then the lower half, e.g. operation class 102 with
                // identifier 5 prints 0066::0005.
                return $"{BitConverter.ToUInt16(_bytes, 2):X4}::{BitConverter.ToUInt16(_bytes, 0):X4}";
            }
        }
    }
}

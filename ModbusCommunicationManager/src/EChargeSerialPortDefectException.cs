/*
 * Exception thrown when a Modbus master cannot be created or re-created; the manager and
 * SecureModbusMaster pass the underlying failure as the inner exception.
 */
using System;
using System.Runtime.Serialization;

namespace ModbusCommunicationManager
{
    [Serializable]
    public class EChargeSerialPortDefectException : Exception
    {
        public EChargeSerialPortDefectException()
        {
        }

        public EChargeSerialPortDefectException(string message) : base(message)
        {
        }

        public EChargeSerialPortDefectException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Deserialization constructor used by runtime serialization of this [Serializable] type.
        /// </summary>
        protected EChargeSerialPortDefectException(SerializationInfo info, StreamingContext context) : base(info,
            context)
        {
        }
    }
}

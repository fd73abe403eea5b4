/*
 * Exception thrown when a request for the shared serial Modbus master asks for a different
 * protocol, baud rate, parity, data bits or stop bits than the master already uses.
 */
using System;
using System.Runtime.Serialization;

namespace ModbusCommunicationManager
{
    [Serializable]
    public class WrongChargePointConfigException : Exception
    {
        public WrongChargePointConfigException()
        {
        }

        public WrongChargePointConfigException(string message) : base(message)
        {
        }

        public WrongChargePointConfigException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Deserialization constructor used by runtime serialization of this [Serializable] type.
        /// </summary>
        protected WrongChargePointConfigException(SerializationInfo info, StreamingContext context) : base(info,
            context)
        {
        }
    }
}

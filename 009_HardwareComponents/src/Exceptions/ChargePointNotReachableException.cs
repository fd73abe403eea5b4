using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
namespace HardwareComponents.Exceptions
{
    /// <summary>
    /// ModbusConnector treats this as an unreachable device. It sets the not-reachable error, stops
    /// polling and retries after 30 seconds.
    /// </summary>
    [Serializable]
    public class ChargePointNotReachableException : Exception
    {
        public ChargePointNotReachableException()
        {
        }

        public ChargePointNotReachableException(string message) : base(message)
        {
        }

        public ChargePointNotReachableException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Deserialisation constructor required by the Serializable exception pattern.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        protected ChargePointNotReachableException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

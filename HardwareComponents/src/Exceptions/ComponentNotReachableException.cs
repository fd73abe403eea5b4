/*
 * Signals that a device could not be contacted; ModbusConnector reacts by setting the
 * not-reachable error, stopping polling and retrying on its timer.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
namespace HardwareComponentsShared.Exceptions
{
    [Serializable]
    public class ComponentNotReachableException : Exception
    {
        public ComponentNotReachableException()
        {
        }

        public ComponentNotReachableException(string message) : base(message)
        {
        }

        public ComponentNotReachableException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data, so it works with formatter-based
        /// serialization.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        protected ComponentNotReachableException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

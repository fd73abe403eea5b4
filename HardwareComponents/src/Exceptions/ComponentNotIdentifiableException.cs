/*
 * Signals that a device answered but could not be identified as the expected component;
 * ModbusConnector reacts by setting the wrong-component error and retrying.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;
namespace HardwareComponentsShared.Exceptions
{
    [Serializable]
    public class ComponentNotIdentifiableException : Exception
    {
        public ComponentNotIdentifiableException()
        {
        }

        public ComponentNotIdentifiableException(string message) : base(message)
        {
        }

        public ComponentNotIdentifiableException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// This is the deserialization constructor; the attribute demands serialization-formatter
        /// permission from callers.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        protected ComponentNotIdentifiableException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

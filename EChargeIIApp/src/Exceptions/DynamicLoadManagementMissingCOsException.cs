/*
 * A plain exception type with no state beyond message and inner exception. It offers the usual
 * constructors, including the protected one used when a serialized instance is rebuilt.
 */
using System;
using System.Runtime.Serialization;

namespace EChargeIIApp.Exceptions
{
    [Serializable()]
    public class DynamicLoadManagementMissingCOsException : Exception
    {
        public DynamicLoadManagementMissingCOsException() : base()
        {
        }

        public DynamicLoadManagementMissingCOsException(string message) : base(message)
        {
        }

        public DynamicLoadManagementMissingCOsException(string message, Exception innerException) :
            base(message, innerException)
        {
        }

        protected DynamicLoadManagementMissingCOsException(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }
    }
}

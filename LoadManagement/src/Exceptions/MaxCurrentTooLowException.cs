using System;
using System.Runtime.Serialization;

namespace LoadManagement.Exceptions
{
    /// <inheritdoc />
    /// <summary>
    /// Exception indicating that the max current is lower than the minimum charging current
    /// </summary>
    [Serializable]
    public class MaxCurrentTooLowException : Exception
    {
        /// <inheritdoc />
        public MaxCurrentTooLowException()
        {
        }

        /// <inheritdoc />
        public MaxCurrentTooLowException(string message) : base(message)
        {
        }

        /// <inheritdoc />
        public MaxCurrentTooLowException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <inheritdoc />
        protected MaxCurrentTooLowException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

/*
 * Exception for a response whose length differs from the expected one, optionally carrying both
 * lengths. Constructors that take the lengths but no inner exception build the message text from
 * them. The lengths are also written to serialization data and read back from it.
 */
using System;
using System.Runtime.Serialization;

#nullable enable
namespace HardwareComponents.Exceptions {
    [Serializable]
    public class InvalidResponseLengthException : Exception {
        /// <summary>
        /// Both lengths are nullable. Null means the length is not known, and built messages show
        /// it as &lt;unknown&gt;.
        /// </summary>
        private readonly uint? _expectedLength;
        private readonly uint? _receivedLength;

        /// <inheritdoc />
        public InvalidResponseLengthException() {
            _expectedLength = null;
            _receivedLength = null;
        }

        /// <inheritdoc />
        public InvalidResponseLengthException(string? message) : base(message) {
            _expectedLength = null;
            _receivedLength = null;
        }

        /// <inheritdoc />
        public InvalidResponseLengthException(string? message, Exception? innerException)
            : base(message, innerException) {
            _expectedLength = null;
            _receivedLength = null;
        }

        public InvalidResponseLengthException(string? message, uint? expectedLength, uint? receivedLength)
            : base(BuildErrorMessage(expectedLength, receivedLength, message)) {
            _expectedLength = expectedLength;
            _receivedLength = receivedLength;
        }

        /// <summary>
        /// With an inner exception the given message is passed on unchanged, so the lengths are
        /// stored but do not appear in the message text.
        /// </summary>
        public InvalidResponseLengthException(string? message, uint? expectedLength, uint? receivedLength, Exception? innerException)
            : base(message, innerException) {
            _expectedLength = expectedLength;
            _receivedLength = receivedLength;
        }

        public InvalidResponseLengthException(uint? expectedLength, uint? receivedLength) : base(BuildErrorMessage(expectedLength, receivedLength)) {
            _expectedLength = expectedLength;
            _receivedLength = receivedLength;
        }

        /// <inheritdoc />
        protected InvalidResponseLengthException(SerializationInfo? info, StreamingContext context)
            : base(info!, context) {
            // The keys read here must match those written in GetObjectData, or deserialized
            // instances lose their lengths. A null info leaves both lengths null.
            _expectedLength = (uint?) info?.GetValue("ExpectedLength", typeof(uint?));
            _receivedLength = (uint?) info?.GetValue("ReceivedLength", typeof(uint?));
        }

        /// <inheritdoc />
        public override void GetObjectData(SerializationInfo info, StreamingContext context) {
            info?.AddValue("ExpectedLength", _expectedLength, typeof(uint?));
            info?.AddValue("ReceivedLength", _receivedLength, typeof(uint?));
            base.GetObjectData(info!, context);
        }

        /// <summary>
        /// Example: message "Read failed", expected 8 and received 4 give "Read failed Wrong
        /// message length received. Expected 8, Got 4." Without a message the text starts at
        /// "Wrong".
        /// </summary>
        private static string BuildErrorMessage(uint? expectedLength, uint? receivedLength, string? message = null) {
            var fullMessage = (message != null ? message + " " : string.Empty) +
                              "Wrong message length received. Expected " +
                              (expectedLength.HasValue
                                   ? expectedLength.Value.ToString()
                                   : "<unknown>") +
                              ", Got " +
                              (receivedLength.HasValue
                                   ? receivedLength.Value.ToString()
                                   : "<unknown>") +
                              ".";

            return fullMessage;
        }
    }
}

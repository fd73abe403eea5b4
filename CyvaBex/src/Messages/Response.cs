namespace CyvaBex.Messages
{
    /// <summary>
    /// Represents a return value from the call of a method
    /// </summary>
    public class Response
    {
        public string Error{ get; set; }

        public string Id{ get; set; }

        public object Result{ get; set; }

        public string ResultType{ get; set; }

        /// <summary>
        /// Only Id is required; Error and Result may both be null. An invalid response is dropped,
        /// so its caller times out.
        /// </summary>
        public bool Valid()
        {
            return Id != null;
        }
    }
}

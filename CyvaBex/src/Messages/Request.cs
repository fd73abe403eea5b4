namespace CyvaBex.Messages
{
    /// <summary>
    /// Information about the GetValue and OnValueChanged methods has been consolidated here
    /// </summary>
    public class Request
    {
        public string Id;
        public string Method;
        public Parameter[] ParameterList;

        /// <summary>
        /// A request lacking Method or Id is dropped by the receive loop. ParameterList may be
        /// null.
        /// </summary>
        public bool Valid()
        {
            return Method != null && Id != null;
        }

    }
}

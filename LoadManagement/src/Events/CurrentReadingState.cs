namespace LoadManagement.Events
{
    /// <summary>
    /// Represents the content of an InvalidCurrentEventArgs.
    /// </summary>
    public enum CurrentReadingState
    {
        /// <summary>
        /// There is invalid current reading.
        /// </summary>
        Invalid,

        /// <summary>
        /// There is valid current reading.
        /// </summary>
        Valid,
    }
}

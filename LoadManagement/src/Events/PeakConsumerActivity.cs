namespace LoadManagement.Events
{
    /// <summary>
    /// Represents the content of a PeakConsumerActivityEventArgs.
    /// </summary>
    public enum PeakConsumerActivity
    {
        /// <summary>
        /// There is no peak consumer activity.
        /// </summary>
        Inactive,

        /// <summary>
        /// There is peak consumer activity.
        /// </summary>
        Active,
    }
}

namespace LoadManagement.Enums
{
    /// <summary>
    /// Indicates the current threshold
    /// </summary>
    public enum OvercurrentProtectionMode
    {
        /// <summary>
        /// Threshold 1A
        /// </summary>
        Threshold1A,
        /// <summary>
        /// Threshold 10A
        /// </summary>
        Threshold10A,
    }
}

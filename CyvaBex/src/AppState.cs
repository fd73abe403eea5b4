namespace CyvaBex
{
    /// <summary>
    /// IscApp state to be sent to the host
    /// </summary>
    public enum AppState
    {
        /// <summary>
        /// No status message received 
        /// </summary>
        None,

        /// <summary>
        /// IscApp is not intialized
        /// </summary>
        Uninitialized,

        /// <summary>
        /// IscApp successfully initialized and running
        /// </summary>
        Running,

        /// <summary>
        /// IscApp is exiting
        /// </summary>
        Exit,
    }
}

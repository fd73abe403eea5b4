namespace CyvaBex
{
    /// <summary>
    /// Specifies whether to log only platform-internal info or everything.
    /// </summary>
    enum IscLogMode
    {
        /// <summary>
        /// Platform-internal info only
        /// </summary>
        Basic,

        /// <summary>
        /// The 'whole truth'
        /// </summary>
        Extended
    }
}

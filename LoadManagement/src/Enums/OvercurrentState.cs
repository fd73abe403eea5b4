namespace LoadManagement.Enums
{
    /// <summary>
    /// Indicates if overcurrent protection is active.
    /// If active, limit the maximum charging current to the minimum charging current
    /// If inactive, no restriction.
    /// </summary>
    public enum OvercurrentState
    {
        /// <summary>
        /// Overcurrent protection is inactive. No restriction.
        /// </summary>
        Inactive,
        /// <summary>
        /// Overcurrent protection active. Limit maximum charging current to minimum charging current.
        /// </summary>
        Active,
    }
}

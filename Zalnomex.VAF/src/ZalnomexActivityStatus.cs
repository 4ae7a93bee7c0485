namespace Zalnomex.VAF
{
    /// <summary>
    /// Property Zalnomex Activity status.
    /// </summary>
    public enum ZalnomexActivityStatus
    {
        /// <summary>
        /// The user is not defined yet. 
        /// </summary>
        NotDefined = 0,

        /// <summary>
        /// Waiting for user confirmation.
        /// </summary>
        Waiting = 1,

        /// <summary>
        /// The user is enabled.
        /// </summary>
        Enabled = 2,

        /// <summary>
        /// The user is disabled.
        /// </summary>
        Disabled = 3,
    }
}

namespace Zalnomex.VAF
{
    /// <summary>
    /// Status of a user.
    /// </summary>
    public enum UserEnabledStatus
    {
        /// <summary>
        /// The user has not been changed.
        /// </summary>
        NoChange = 0,

        /// <summary>
        /// The user is enabled.
        /// </summary>
        Enabled = 1,

        /// <summary>
        /// The user is disabled.
        /// </summary>
        Disabled = 2
    }
}

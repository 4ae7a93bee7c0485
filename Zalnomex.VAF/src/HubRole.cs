namespace Zalnomex.VAF
{
    /// <summary>
    /// Values are distinct powers of two so roles combine with bitwise OR, for example HubUser |
    /// HubAdmin = 9. NoHubAccess is zero, so test it by equality, because a HasFlag check on it is
    /// always true.
    /// </summary>
    [System.Flags]
    public enum HubRole : int
    {
        /// <summary>
        /// No Hub Access
        /// </summary>
        NoHubAccess = 0,

        /// <summary>
        /// The user is a hub user
        /// </summary>
        HubUser = 1,

        /// <summary>
        /// The hub desiger is a designer of a project or program
        /// </summary>
        HubDesigner = 2,

        /// <summary>
        /// The hub user manager is responsible for managing which users should be a in the hub
        /// </summary>
        HubUserManager = 4,

        /// <summary>
        /// The hub admmi is a particular role which the hub admin authorises particular user to do administrative role for a hub
        /// </summary>
        HubAdmin = 8,

        /// <summary>
        /// The owner of the hub who can promote some hub users to a hub admin role or give some one a user management role
        /// </summary>
        HubOwner = 16
    }
}

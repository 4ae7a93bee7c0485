using System;

namespace Zalnomex.VAF
{
    /// <summary>
    /// Roles in M-Files.
    /// </summary>
    [Flags]
    public enum UserOrGroupRole
    {
        /// <summary>
        /// User or usergroup has no hub access.
        /// </summary>
        NoHubAccess = 0,

        /// <summary>
        /// User or usergroup has user access for the property group.
        /// </summary>
        HubOrGroupUser = 1,

        /// <summary>
        /// User or usergroup has designer access in the property group.
        /// </summary>
        HubDesigner = 2,

        /// <summary>
        /// User or usergroup has user manager access in the property group.
        /// </summary>
        HubUserManager = 4,

        /// <summary>
        /// User or usergroup has admin access in the property group.
        /// </summary>
        HubAdmin = 8,

        /// <summary>
        /// User or usergroup has owner access in the property group.
        /// </summary>
        HubOwner = 16,
    }
}

using MFiles.VAF;

namespace Zalnomex.VAF
{
    /// <summary>
    /// Property Hub Members
    /// </summary>
    public enum GroupPropertyToUse
    {
        /// <summary>
        /// Use Company Group Property for Hubs 
        /// </summary>
        CompanyGroupForHub = 0,

        /// <summary>
        /// Use Hub Group Property for Hubs 
        /// </summary>
        HubGroupForHub = 1,

        /// <summary>
        /// Use the property for users 
        /// </summary>
        GroupForUser = 2
    }
}

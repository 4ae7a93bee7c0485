namespace Zalnomex.VAF
{
    /// <summary>
    /// Indicates what operation should be performed when syncing with Zalnomex.
    /// </summary>
    public enum ZalnomexOperationType
    {
        /// <summary>
        /// Create a new company in Zalnomex.
        /// </summary>
        CreateHub = 0,

        /// <summary>
        /// Update a company's status in Zalnomex (activate and deactivate a company).
        /// </summary>
        ChangeHubStatus = 1,

        /// <summary>
        /// Set the members of a company in Zalnomex.
        /// </summary>
        ModifyHubAccess = 2,

        /// <summary>
        /// Set the administrators of a company in Zalnomex.
        /// </summary>
        ModifyHubAdmins = 3,

        /// <summary>
        /// Set the designers of a company in Zalnomex.
        /// </summary>
        ModifyHubDesigners = 4,

        /// <summary>
        /// Set the user managers of a company in Zalnomex.
        /// </summary>
        ModifyUserManagers = 5,

        /// <summary>
        /// Set the parent company of a company in Zalnomex.
        /// </summary>
        ChangeParentHub = 6,

        /// <summary>
        /// Set the logo of a company in Zalnomex.
        /// </summary>
        ChangeHubLogo = 7,

        /// <summary>
        /// Delete a comany in Zalnomex.
        /// </summary>
        DeleteHub = 9,

        /// <summary>
        /// Create a user in Zalnomex.
        /// </summary>
        CreateUser = 10,

        /// <summary>
        /// Update a user's status in Zalnomex (activate and deactivate a user).
        /// </summary>
        ChangeUserStatus = 11,

        /// <summary>
        /// Set a user's roles in Zalnomex.
        /// </summary>
        ModifyUserCompanyGroups = 12,

        /// <summary>
        /// Update the personal information of a user.
        /// </summary>
        ModifyAccountData = 13,

        /// <summary>
        /// Update the language of a user.
        /// </summary>
        ModifyUserLanguage = 14,

        /// <summary>
        /// Set a user's groups in Zalnomex.
        /// </summary>
        ModifyUserHubGroups = 15,

        /// <summary>
        /// Create a user role in Zalnomex.
        /// </summary>
        CreateCompanyGroup = 20,

        /// <summary>
        /// Create a group in Zalnomex.
        /// </summary>
        CreateHubSpecificGroup = 21,

        /// <summary>
        /// Set users of a user role in Zalnomex.
        /// </summary>
        ModifyCompanyGroupUsers = 22,

        /// <summary>
        /// Set users of a group in Zalnomex.
        /// </summary>
        ModifyHubGroupUsers = 23,

        /// <summary>
        /// Delete a group in Zalnomex.
        /// </summary>
        DeleteHubSpecificGroup = 28,

        /// <summary>
        /// delete a user role in Zalnomex.
        /// </summary>
        DeleteCompanyGroup = 29,
    }
}

using System.Runtime.Serialization;
using MFiles.VAF.Configuration;
using Zalnomex.VAF.Classes.MetadataStructure;

namespace Zalnomex.VAF.Classes.Configuration
{
	/// <summary>
	/// Property definition configuration
	/// </summary>
	[DataContract]
	public class PropertiesConfiguration
	{
        /// <summary>
        /// Property definition Hub Share User Group
        /// </summary>
        [DataMember]
        public MFIdentifier ZalnomexUserGroup { get; set; } = new MFIdentifier(Aliases.PDZalnomexUserGroupDefault);

        /// <summary>
        /// Property definition Zalnomex ID
        /// </summary> 
        [DataMember]
        public MFIdentifier ZalnomexId { get; set; } = new MFIdentifier(Aliases.PDZalnomexID);

        /// <summary>
        /// Property definition Hub URL
        /// </summary>
        [DataMember]
        public MFIdentifier HubURL { get; set; } = new MFIdentifier(Aliases.PDHubURL);

        /// <summary>
        /// Property definition Hub Template
        /// </summary>
        [DataMember]
        public MFIdentifier HubTemplate { get; set; } = new MFIdentifier(Aliases.PDHubTemplateDefault);

        /// <summary>
        /// Property definition Hub Status
        /// </summary>
        [DataMember]
        public MFIdentifier HubStatus { get; set; } = new MFIdentifier(Aliases.PDLookupHubStatus);

        /// <summary>
        /// Property definition Hub Logo
        /// </summary>
        [DataMember]
        public MFIdentifier HubLogo { get; set; } = new MFIdentifier(Aliases.PDLookupHubLogo);   
        
        /// <summary>
        /// Property definition Hub Name
        /// </summary>
        [DataMember]
        public MFIdentifier HubName { get; set; } = new MFIdentifier(Aliases.PDHubName);

        /// <summary>
        /// Property definition Parent Hub
        /// </summary>
        [DataMember]
        public MFIdentifier ParentHub { get; set; } = new MFIdentifier(Aliases.PDLookupParentHub);

        /// <summary>
        /// Property definition Email
        /// </summary>
        [DataMember]
        public MFIdentifier Email { get; set; } = new MFIdentifier(Aliases.PDEmailAddress);

        /// <summary>
        /// Property definition First Name
        /// </summary>
        [DataMember]
        public MFIdentifier FirstName { get; set; } = new MFIdentifier(Aliases.PDFirstName);

        /// <summary>
        /// Property definition Last Name
        /// </summary>
        [DataMember]
        public MFIdentifier LastName { get; set; } = new MFIdentifier(Aliases.PDLastName);

        /// <summary>
        /// Property definition Phone
        /// </summary>
        [DataMember]
        public MFIdentifier Phone { get; set; } = new MFIdentifier(Aliases.PDPhoneNumber);

        /// <summary>
        /// Property definition User Rule
        /// </summary>
        [DataMember]
        public MFIdentifier InternalUserStatus { get; set; } = new MFIdentifier(Aliases.PDInternalUserRule);

        /// <summary>
        /// Property definition Activity State
        /// </summary>
        [DataMember]
        public MFIdentifier ActivityStatus { get; set; } = new MFIdentifier(Aliases.PDLookupActivityStatus);
        
        /// <summary>
        /// Property definition Users Language
        /// </summary>
        [DataMember]
        public MFIdentifier UsersLanguage { get; set; } = new MFIdentifier(Aliases.PDLookupLanguageInZalnomex);

        /// <summary>
        /// Property definition Invited Users
        /// </summary>
        [DataMember]
        public MFIdentifier InvitedUsers { get; set; } = new MFIdentifier(Aliases.PDZalnomexUserDefault);

        /// <summary>
        /// Property definition Hub Designers
        /// </summary>
        [DataMember]
        public MFIdentifier HubDesigners { get; set; } = new MFIdentifier(Aliases.PDLookupHubDesigners);

        /// <summary>
        /// Property definition User Managers
        /// </summary>
        [DataMember]
        public MFIdentifier UserManagers { get; set; } = new MFIdentifier(Aliases.PDLookupHubUserManagers);

        /// <summary>
        /// Property definition Hub Admins
        /// </summary>
        [DataMember]
        public MFIdentifier HubAdmins { get; set; } = new MFIdentifier(Aliases.PDLookupHubAdminUsers);

        /// <summary>
        /// Property definition Group Description
        /// </summary>
        [DataMember]
        public MFIdentifier GroupDescription { get; set; } = new MFIdentifier(Aliases.PDZalnomexUserGroupDescription);

        /// <summary>
        /// Property definition Hub Selector For Hub Group
        /// </summary>
        [DataMember]
        public MFIdentifier HubSelectorForHubGroup { get; set; } = new MFIdentifier(Aliases.PDLookupHubSelectorForHubGroup);

        /// <summary>
        /// Property definition Hub Group Property For Hubs
        /// </summary>
        [DataMember]
        public MFIdentifier HubGroupPropertyForHubs { get; set; } = new MFIdentifier(Aliases.PDLookupHubGroupsToInvite);

        /// <summary>
        /// Property definition Group Property For Hubs
        /// </summary>
        [DataMember]
        public MFIdentifier GroupPropertyForHubs { get; set; } = new MFIdentifier(Aliases.PDLookupCompanyGroupsToInvite);
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using MFiles.VAF.Common;
using MFilesAPI;
using Zalnomex.VAF.Configuration;

namespace Zalnomex.VAF
{
    /// <summary>
    /// A hub's data, or the changes to it, on their way to Zalnomex or to M-Files. Null or empty
    /// members mean no change; it travels with the hub task directives.
    /// </summary>
    [DataContract]
    public class HubStateData
    {
        [DataMember]
        public string HubName { get; set; }
        [DataMember]
        public string HubStatus { get; set; }
        [DataMember]
        public int HubStatusInt { get; set; } = -1;
        [DataMember]
        public Guid? HubTemplate { get; set; }
        [DataMember]
        public Guid? HubParent { get; set; }
        [DataMember]
        public byte[] HubLogo { get; set; }
        [DataMember]
        public Dictionary<Guid, string> NewUsers { get; set; } = new Dictionary<Guid, string>();
        [DataMember]
        public Dictionary<Guid, string> RemovedUsers { get; set; } = new Dictionary<Guid, string>();
        [DataMember]
        public Dictionary<Guid, string> NewHubDesigners { get; set; } = new Dictionary<Guid, string>();
        [DataMember]
        public Dictionary<Guid, string> RemovedHubDesigners { get; set; } = new Dictionary<Guid, string>();
        [DataMember]
        public Dictionary<Guid, string> NewUserManagers { get; set; } = new Dictionary<Guid, string>();
        [DataMember]
        public Dictionary<Guid, string> RemovedUserManagers { get; set; } = new Dictionary<Guid, string>();
        [DataMember]
        public Dictionary<Guid, string> NewAdmins { get; set; } = new Dictionary<Guid, string>();
        [DataMember]
        public Dictionary<Guid, string> RemovedAdmins { get; set; } = new Dictionary<Guid, string>();
        [DataMember]
        public Dictionary<Guid, string> NewOwners { get; set; } = new Dictionary<Guid, string>();
        [DataMember]
        public Dictionary<Guid, string> NewCompanyGroups { get; set; } = new Dictionary<Guid, string>();
        [DataMember]
        public Dictionary<Guid, string> RemovedCompanyGroups { get; set; } = new Dictionary<Guid, string>();
        [DataMember]
        public Dictionary<Guid, string> NewHubGroups { get; set; } = new Dictionary<Guid, string>();
        [DataMember]
        public Dictionary<Guid, string> RemovedHubGroups { get; set; } = new Dictionary<Guid, string>();
        /// <summary>
        /// The groups and users that the hub object names but Zalnomex lacks, by rule; they are created with the hub and
        /// do not travel with the directives.
        /// </summary>
        public Dictionary<CreateOrUpdateUserGroupRule, List<Lookup>> _HubGroupsToBeCreated { get; set; } = new Dictionary<CreateOrUpdateUserGroupRule, List<Lookup>>();
        public Dictionary<CreateOrUpdateUserRule, List<ObjVerEx>> _HubGroupUsersToBeCreated { get; set; } = new Dictionary<CreateOrUpdateUserRule, List<ObjVerEx>>();
    }

    /// <summary>
    /// A user's account data, or the changes to it, on their way to Zalnomex or to M-Files. Null
    /// members mean no change.
    /// </summary>
    [DataContract]
    public class UserStateData
    {
        [DataMember]
        public string Email { get; set; }
        [DataMember]
        public string FirstName { get; set; }
        [DataMember]
        public string LastName { get; set; }
        [DataMember]
        public string Phone { get; set; }
        [DataMember]
        public string LanguageLocale { get; set; }
        [DataMember]
        public UserEnabledStatus EnableInZalnomex { get; set; } = UserEnabledStatus.NoChange;
        [DataMember]
        public bool SetInternalInMFiles { get; set; }
        [DataMember]
        public Dictionary<Guid, string> NewGroupsToZalnomex { get; set; } = new Dictionary<Guid, string>();
        [DataMember]
        public Dictionary<Guid, string> RemovedGroupsToZalnomex { get; set; } = new Dictionary<Guid, string>();
        [DataMember]
        public Dictionary<Guid, string> NewGroupsToMFiles { get; set; } = new Dictionary<Guid, string>();
    }
}

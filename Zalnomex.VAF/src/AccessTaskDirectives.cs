/*
 * Defines two serializable task directives that record changes to a hub's membership, each tied to
 * an object through the base directive's ObjID and optional display name. The user directive
 * groups member GUIDs by role into new and removed sets, and adds unchanged sets for designers and
 * user managers. The group directive records only added and removed groups. Neither type has any
 * behavior beyond holding these values.
 */
namespace Zalnomex.VAF
{
    using MFilesAPI;
    using MFiles.VAF.Extensions;
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    [DataContract()]
    public class HubUserAccessTaskDirective
        : ObjIDTaskDirective
    {
        /// <summary>
        /// Identifies the hub that the lists apply to. Because it is a struct, it is never null,
        /// unlike the list properties.
        /// </summary>
        [DataMember()]
        public Guid HubGUID { get; set; }

        [DataMember()]
        public IEnumerable<Guid> NewUsers { get; set; }

        [DataMember()]
        public IEnumerable<Guid> RemovedUsers { get; set; }

        [DataMember()]
        public IEnumerable<Guid> NewHubDesigners { get; set; }

        [DataMember()]
        public IEnumerable<Guid> RemovedHubDesigners { get; set; }

        /// <summary>
        /// Only designers and user managers have an unchanged set. Admins, owners and plain users
        /// are described by additions and removals alone.
        /// </summary>
        [DataMember()]
        public IEnumerable<Guid> UnchangedHubDesigners { get; set; }

        [DataMember()]
        public IEnumerable<Guid> NewUserManagers { get; set; }

        [DataMember()]
        public IEnumerable<Guid> RemovedUserManagers { get; set; }

        [DataMember()]
        public IEnumerable<Guid> UnchangedUserManagers { get; set; }

        [DataMember()]
        public IEnumerable<Guid> NewAdmins { get; set; }

        [DataMember()]
        public IEnumerable<Guid> RemovedAdmins { get; set; }

        [DataMember()]
        public IEnumerable<Guid> NewHubOwners { get; set; }

        [DataMember()]
        public IEnumerable<Guid> RemovedHubOwners { get; set; }

        /// <summary>
        /// Every list stays null until a caller sets it.
        /// </summary>
        public HubUserAccessTaskDirective() : base()
        {
        }

        /// <summary>
        /// Each sequence is stored by reference without copying or null checks, so a lazy query is
        /// not evaluated here.
        /// </summary>
        public HubUserAccessTaskDirective(Guid hubGUID, IEnumerable<Guid> newUsers, IEnumerable<Guid> removedUsers, IEnumerable<Guid> newHubDesigners, IEnumerable<Guid> removedHubDesigners, IEnumerable<Guid> unchangedHubDesigners, IEnumerable<Guid> newUserManagers, IEnumerable<Guid> removedUserManagers, IEnumerable<Guid> unchangedUserManagers, IEnumerable<Guid> newAdmins, IEnumerable<Guid> removedAdmins, IEnumerable<Guid> newHubOwners, IEnumerable<Guid> removedHubOwners, ObjID objID, string displayName = null)
            : base(objID, displayName)
        {
            HubGUID = hubGUID;
            NewUsers = newUsers;
            RemovedUsers = removedUsers;
            NewHubDesigners = newHubDesigners;
            RemovedHubDesigners = removedHubDesigners;
            UnchangedHubDesigners = unchangedHubDesigners;
            NewUserManagers = newUserManagers;
            RemovedUserManagers = removedUserManagers;
            UnchangedUserManagers = unchangedUserManagers;
            NewAdmins = newAdmins;
            RemovedAdmins = removedAdmins;
            NewHubOwners = newHubOwners;
            RemovedHubOwners = removedHubOwners;
        }
    }

    [DataContract()]
    public class HubGroupAccessTaskDirective
        : ObjIDTaskDirective
    {
        [DataMember()]
        public Guid HubGUID { get; set; }

        [DataMember()]
        public IEnumerable<Guid> AddedGroups { get; set; }

        [DataMember()]
        public IEnumerable<Guid> RemovedGroups { get; set; }

        /// <summary>
        /// As with the user directive, both group lists stay null until set.
        /// </summary>
        public HubGroupAccessTaskDirective() : base()
        {
        }

        /// <summary>
        /// objID and displayName pass to the base directive.
        /// </summary>
        public HubGroupAccessTaskDirective(Guid hubGUID, IEnumerable<Guid> addedGroups, IEnumerable<Guid> removedGroups, ObjID objID, string displayName = null)
            : base(objID, displayName)
        {
            HubGUID = hubGUID;
            AddedGroups = addedGroups;
            RemovedGroups = removedGroups;
        }
    }
}

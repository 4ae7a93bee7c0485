/*
 * Defines the queue and task-type names of the application's background tasks, and the
 * data-contract directive classes that carry each task's input through that queue. Only properties
 * marked DataMember are serialized with a directive, so any value a task needs must be one of
 * them. Directives that derive from ObjIDTaskDirective also pass a vault object ID and an optional
 * display name to their base constructor. Directives without members, such as SyncItemsDirective,
 * carry no data beyond their type.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using MFiles.VAF.AppTasks;
using MFiles.VAF.Extensions;
using MFilesAPI;
using Zalnomex.API.Client;
using Zalnomex.VAF.Configuration;

namespace Zalnomex.VAF
{
    public partial class VaultApplication : ConfigurableVaultApplicationBase<AppConfiguration>
    {
        /// <summary>
        /// The queue of this application's tasks; the SyncItems schedule in ZalnomexGlobalSetting names the same one.
        /// </summary>
        public const string QueueId = "Zalnomex.VAF.VaultApplication";
        /// <summary>
        /// Each string is a task-type identifier used together with QueueId, so renaming a value
        /// changes which identifier new tasks of that kind are queued under.
        /// </summary>
        public const string TaskTypeSyncItems = "SyncItems";
        public const string TaskTypeUpdateGeneralHub = "UpdateGeneralHub";
        public const string TaskTypeImportMetadataAndConfiguration = "ImportMetadataAndConfiguration";
        public const string TaskTypeRepair = "Repair";
        public const string TaskTypeHubUserAccess = "HubUserAccess";
        public const string TaskTypeHubGroupAccess = "HubGroupAccess";
        public const string TaskTypeDeleteHub = "DeleteHub";
        public const string TaskTypeUpdateLanguages = "UpdateLanguages";

        /// <summary>
        /// The client of the configured Zalnomex connection; null while the application is disabled.
        /// </summary>
        private ZalnomexClient zalnomexClient;
    }

    [DataContract]
    public class HubDeleteDirective : ObjIDTaskDirective
    {
        /// <summary>
        /// The hub's GUID is serialized with the directive, alongside the object ID that the base
        /// class holds.
        /// </summary>
        [DataMember]
        public Guid HubGUID { get; set; }
        public HubDeleteDirective() : base() { }
        public HubDeleteDirective(Guid hubGUID, ObjID objID, string displayName = null)
            : base(objID, displayName)
        {
            this.HubGUID = hubGUID;
        }
    }

    [DataContract]
    public class StoreInNvsDirective : TaskDirective
    {
        /// <summary>
        /// NewHub is the only serialized value, so the Hub type must be serializable by the data
        /// contract serializer for this directive to be queued.
        /// </summary>
        [DataMember]
        public Hub NewHub { get; set; }

        public StoreInNvsDirective() : base() { }
        public StoreInNvsDirective(Hub newHub) : base()
        {
            this.NewHub = newHub;
        }
    }

    [DataContract]
    public class SyncItemsDirective : TaskDirective
    {
        /// <summary>
        /// Carries no data; the task type alone says what work is meant.
        /// </summary>
        public SyncItemsDirective() : base() { }
    }

    [DataContract]
    public class UpdateLanguagesDirective : TaskDirective
    {
        public UpdateLanguagesDirective() : base() { }
    }

    [DataContract]
    public class CreateHubTaskDirective : ObjIDTaskDirective
    {
        [DataMember]
        public string HubName { get; set; }
        [DataMember]
        public Guid? TemplateId { get; set; }
        /// <summary>
        /// The lists are stored by reference, so changes the caller makes to a list after
        /// construction are visible in the directive until it is serialized; any list may also be
        /// null.
        /// </summary>
        [DataMember]
        public List<Guid> UsersToInvite { get; set; }
        [DataMember]
        public List<Guid> AdminsToAdd { get; set; }
        [DataMember]
        public List<Guid> GroupsToInvite { get; set; }
        /// <summary>
        /// The nullable GUIDs may each be null when no value is given, for example when the hub has
        /// no template or no parent hub.
        /// </summary>
        [DataMember]
        public Guid? ServiceAccountId { get; set; }
        [DataMember]
        public Guid? CurrentUserId { get; set; }
        [DataMember]
        public Guid? ParentHubGuid { get; set; }

        public CreateHubTaskDirective() : base() { }

        public CreateHubTaskDirective(string hubName, Guid? templateId, List<Guid> usersToInvite,
            List<Guid> adminsToAdd, List<Guid> groupsToInvite, Guid? serviceAccountId, Guid? currentUserId, Guid? parentHubGuid, ObjID objID, string displayName = null
            ) : base(objID, displayName)
        {
            this.HubName = hubName;
            this.TemplateId = templateId;
            this.UsersToInvite = usersToInvite;
            this.AdminsToAdd = adminsToAdd;
            this.GroupsToInvite = groupsToInvite;
            this.ServiceAccountId = serviceAccountId;
            this.CurrentUserId = currentUserId;
            // Assigned without the this qualifier, which has the same effect as the assignments
            // above.
            ParentHubGuid = parentHubGuid;
        }
    }

    [DataContract]
    public class UpdateHubTaskDirective : ObjIDTaskDirective
    {
        [DataMember]
        public Guid HubGuid { get; set; }
        /// <summary>
        /// The two lists hold GUIDs of hub designers and user managers that have not changed, kept
        /// separate from the hub state data.
        /// </summary>
        [DataMember]
        public List<Guid> UnchangedHubDesignersToZalnomex { get; set; }
        [DataMember]
        public List<Guid> UnchangedUserManagersToZalnomex { get; set; }
        /// <summary>
        /// Two HubStateData values are kept, one named for each direction of the update, so each
        /// side can receive different data.
        /// </summary>
        [DataMember]
        public HubStateData UpdatedHubDataToMFiles { get; set; }
        [DataMember]
        public HubStateData UpdatedHubDataToZalnomex { get; set; }

        public UpdateHubTaskDirective() : base() { }

        public UpdateHubTaskDirective(
            Guid hubGuid, List<Guid> unchangedHubDesignersToZalnomex,
            List<Guid> unchangedUserManagersToZalnomex,
            HubStateData updatedHubDataToMFiles, HubStateData updatedHubDataToZalnomex,
            ObjID objID, string displayName = null
            ) : base(objID, displayName)
        {
            HubGuid = hubGuid;
            UnchangedHubDesignersToZalnomex = unchangedHubDesignersToZalnomex;
            UnchangedUserManagersToZalnomex = unchangedUserManagersToZalnomex;
            UpdatedHubDataToMFiles = updatedHubDataToMFiles;
            UpdatedHubDataToZalnomex = updatedHubDataToZalnomex;
        }
    }

    [DataContract]
    public class UpdateGeneralHubTaskDirective : ObjIDTaskDirective
    {
        [DataMember]
        public Guid HubGuid { get; set; }
        [DataMember]
        public HubStateData HubStateData { get; set; }

        public UpdateGeneralHubTaskDirective() : base() { }
        public UpdateGeneralHubTaskDirective(
            Guid hubGuid, HubStateData hubStateData, ObjID objID, string displayName = null
            ) : base(objID, displayName)
        {
            HubGuid = hubGuid;
            HubStateData = hubStateData;
        }
    }

    [DataContract]
    public class CreateUserTaskDirective : ObjIDTaskDirective
    {
        /// <summary>
        /// Nullable here, unlike the non-nullable UserGuid of UpdateUserTaskDirective, so a create
        /// request can be queued without a user GUID.
        /// </summary>
        [DataMember]
        public Guid? UserGuid { get; set; }
        [DataMember]
        public UserStateData UserStateData { get; set; }

        public CreateUserTaskDirective() : base() { }

        public CreateUserTaskDirective(
            Guid? userGuid, UserStateData userStateData,
            ObjID objID, string displayName = null
            ) : base(objID, displayName)
        {
            UserGuid = userGuid;
            UserStateData = userStateData;
        }
    }

    [DataContract]
    public class UpdateUserTaskDirective : ObjIDTaskDirective
    {
        [DataMember]
        public Guid UserGuid { get; set; }
        [DataMember]
        public UserStateData UpdatedUserData { get; set; }

        public UpdateUserTaskDirective() : base() { }

        /// <summary>
        /// The userId parameter is stored in the UserGuid property.
        /// </summary>
        public UpdateUserTaskDirective(
            Guid userId, UserStateData updatedUserData,
            ObjID objID, string displayName = null
            ) : base(objID, displayName)
        {
            UserGuid = userId;
            UpdatedUserData = updatedUserData;
        }
    }

    [DataContract]
    public class CreateGroupTaskDirective : ObjIDTaskDirective
    {
        /// <summary>
        /// Carries only the object ID and display name of its base class.
        /// </summary>
        public CreateGroupTaskDirective() : base() { }
        public CreateGroupTaskDirective(ObjID objID, string displayName = null)
            : base(objID, displayName)
        {
        }
    }

    [DataContract]
    public class ImportMetadataAndConfigurationDirective : TaskDirective
    {
        /// <summary>
        /// This class has only this constructor, so every directive built in code names its import
        /// type explicitly.
        /// </summary>
        public ImportMetadataAndConfigurationDirective(ImportType importType)
        {
            this.Type = importType;
        }

        [DataMember]
        public ImportType Type { get; set; }

        /// <summary>
        /// Enum members are serialized by name by the data contract serializer, so renaming a
        /// member changes how a queued directive's Type is written and read.
        /// </summary>
        public enum ImportType
        {
            /// <summary>
            /// As the first member, Required has the value 0 and is the default value of the enum.
            /// </summary>
            Required,
            Full
        }
    }

    [DataContract]
    public class RepairTaskDirective : TaskDirective
    {
        public RepairTaskDirective() : base() { }

        public RepairTaskDirective(RepairType type)
            : base()
        {
            this.Type = type;
        }

        [DataMember]
        public RepairType Type { get; set; }

        public enum RepairType
        {
            /// <summary>
            /// HubUrl is given the value 1, so no member has the value 0; a directive made with the
            /// parameterless constructor keeps Type at 0, which matches no named member.
            /// </summary>
            HubUrl = 1,
        }
    }
}

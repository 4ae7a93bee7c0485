using System;
using System.Collections.Generic;
using System.Linq;
using MFiles.VAF.AppTasks;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Extensions;
using MFilesAPI;
using Zalnomex.VAF.Classes.ClientBuilder;
using Zalnomex.VAF.Classes.Model;
using Zalnomex.VAF.Configuration;
using Zalnomex.VAF.Properties;

namespace Zalnomex.VAF
{
    /// <summary>
    /// The entry points that the server calls: the start, the reload of the configuration, the admin commands and the
    /// task processors.
    /// </summary>
    public partial class VaultApplication
    {
        protected override void StartApplication()
        {
            BuildZalnomexClient();
        }

        protected override void OnConfigurationUpdated()
        {
            BuildZalnomexClient();
        }

        /// <summary>
        /// Builds the client from the connection settings while the application is enabled; a
        /// failure is logged and leaves no client.
        /// </summary>
        private void BuildZalnomexClient()
        {
            zalnomexClient = null;
            if (Configuration?.EnableVAF != true || Configuration.ZalnomexConnectionSettings == null)
            {
                return;
            }
            try
            {
                zalnomexClient = new ZalnomexClientBuilder(PermanentVault, Configuration.ZalnomexConnectionSettings, Logger).GetZalnomexClient();
                Logger.Info($"Connected to Zalnomex at {Configuration.ZalnomexConnectionSettings.ZalnomexApiUrl}.");
                QueueLanguageUpdate(PermanentVault);
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to connect to Zalnomex at {Configuration.ZalnomexConnectionSettings.ZalnomexApiUrl}: {ex.Message}");
            }
        }

        /// <summary>
        /// A new object of a user rule's type becomes a Zalnomex account, while the application is enabled.
        /// </summary>
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCreateNewObjectFinalize)]
        public void OnNewUserObject(EventHandlerEnvironment env)
        {
            CreateOrUpdateUserRule matchingRule = Configuration.EnableVAF ? GetMatchingUserObjectRule(env.ObjVerEx) : null;
            if (matchingRule != null)
            {
                CreateNewUser(env, matchingRule);
            }
        }

        /// <summary>
        /// The checked-in changes of a user object with a Zalnomex ID go to its account, while the application is enabled.
        /// </summary>
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize)]
        public void OnUserObjectChanged(EventHandlerEnvironment env)
        {
            CreateOrUpdateUserRule matchingRule = Configuration.EnableVAF ? GetMatchingUserObjectRule(env.ObjVerEx) : null;
            Guid? zalnomexId = matchingRule == null ? null : GetZalnomexId(env.ObjVerEx, out _);
            if (zalnomexId != null)
            {
                UpdateUser(env, matchingRule, zalnomexId.Value);
            }
        }

        /// <summary>
        /// A new object of a hub rule's type gets its room in Zalnomex, while the application is enabled.
        /// </summary>
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCreateNewObjectFinalize)]
        public void OnNewHubObject(EventHandlerEnvironment env)
        {
            CreateOrUpdateHubRule matchingRule = Configuration.EnableVAF ? GetMatchingHubObjectRule(env.ObjVerEx) : null;
            if (matchingRule != null)
            {
                CreateNewHub(env, matchingRule);
            }
        }

        /// <summary>
        /// The checked-in changes of a hub object with a Zalnomex ID are synced with its room, while the application is
        /// enabled.
        /// </summary>
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize)]
        public void OnHubObjectChanged(EventHandlerEnvironment env)
        {
            CreateOrUpdateHubRule matchingRule = Configuration.EnableVAF ? GetMatchingHubObjectRule(env.ObjVerEx) : null;
            Guid? hubGuid = matchingRule == null ? null : GetZalnomexId(env.ObjVerEx, out _);
            if (hubGuid != null)
            {
                UpdateHub(env, matchingRule, new HubInfo(hubGuid.Value, env.ObjVerEx.Title));
            }
        }

        /// <summary>
        /// Deleting a hub object with a Zalnomex ID needs the DeleteHub right and queues the deletion of its room.
        /// </summary>
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeDeleteObject)]
        public void OnHubObjectDeleted(EventHandlerEnvironment env)
        {
            CreateOrUpdateHubRule matchingRule = Configuration.EnableVAF ? GetMatchingHubObjectRule(env.ObjVerEx) : null;
            Guid? hubGuid = matchingRule == null ? null : GetZalnomexId(env.ObjVerEx, out _);
            if (hubGuid == null)
            {
                return;
            }
            if (!CurrentUserHasRights(env, ZalnomexOperationType.DeleteHub, out string missingRole, hubGuid))
            {
                throw new Exception(Resources.ErrorText_NoRightsToDeleteHub + (string.IsNullOrWhiteSpace(missingRole) ? "" : $" ({missingRole})"));
            }
            TaskManager.AddTask(env.Vault, QueueId, TaskTypeDeleteHub, new HubDeleteDirective(hubGuid.Value, env.ObjVerEx.ObjID, env.ObjVerEx.Title));
        }

        /// <summary>
        /// A new object of a group rule's type becomes a company or hub group in Zalnomex, while the application is
        /// enabled.
        /// </summary>
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCreateNewObjectFinalize)]
        public void OnNewGroupObject(EventHandlerEnvironment env)
        {
            CreateOrUpdateUserGroupRule matchingRule = Configuration.EnableVAF ? GetMatchingGroupObjectRule(env.ObjVerEx) : null;
            if (matchingRule != null)
            {
                CreateNewGroup(env, matchingRule);
            }
        }

        /// <summary>
        /// The checked-in changes of a group object with a Zalnomex ID sync its members, while the application is enabled.
        /// </summary>
        [EventHandler(MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize)]
        public void OnGroupObjectChanged(EventHandlerEnvironment env)
        {
            CreateOrUpdateUserGroupRule matchingRule = Configuration.EnableVAF ? GetMatchingGroupObjectRule(env.ObjVerEx) : null;
            Guid? groupId = matchingRule == null ? null : GetZalnomexId(env.ObjVerEx, out _);
            if (groupId != null)
            {
                UpdateGroup(env, matchingRule, groupId.Value);
            }
        }

        /// <summary>
        /// The admin commands: the metadata imports, with or without the configuration (which runs as a task), and the
        /// repair of hub URLs (a task).
        /// </summary>
        public override IEnumerable<CustomDomainCommand> GetCommands(IConfigurationRequestContext context)
        {
            return base.GetCommands(context).Concat(new[]
            {
                Command(importRequiredMetadataAndConfiguration, Resources.Dashboard_ImportBothRequiredStructureAndConfig_Description, vault =>
                    TaskManager.AddTask(vault, QueueId, TaskTypeImportMetadataAndConfiguration, new ImportMetadataAndConfigurationDirective(ImportMetadataAndConfigurationDirective.ImportType.Required))),
                Command(importRequiredMetadata, Resources.Dashboard_ImportOnlyRequiredStructure_Description, vault =>
                {
                    ImportMetadata(vault, false);
                    Logger.Info(Resources.Dashboard_ImportOnlyStructure_Complete);
                }),
                Command(importFullMetadataAndConfiguration, Resources.Dashboard_ImportBothFullStructureAndConfig_Description, vault =>
                    TaskManager.AddTask(vault, QueueId, TaskTypeImportMetadataAndConfiguration, new ImportMetadataAndConfigurationDirective(ImportMetadataAndConfigurationDirective.ImportType.Full))),
                Command(importFullMetadata, Resources.Dashboard_ImportOnlyFullStructure_Description, vault =>
                {
                    ImportMetadata(vault, true);
                    Logger.Info(Resources.Dashboard_ImportOnlyStructure_Complete);
                }),
                Command(repairHubUrl, Resources.Dashboard_RepairOperation_HubUrl_Title, vault =>
                    TaskManager.AddTask(vault, QueueId, TaskTypeRepair, new RepairTaskDirective(RepairTaskDirective.RepairType.HubUrl)))
            });
        }

        private static CustomDomainCommand Command(string id, string displayName, Action<Vault> execute)
        {
            return new CustomDomainCommand { ID = id, DisplayName = displayName, Execute = execute };
        }

        [TaskProcessor(QueueId, TaskTypeHubUserAccess)]
        public void ProcessHubUserAccess(TaskProcessorJob<HubUserAccessTaskDirective> job)
        {
            ApplyHubUserAccess(job.Directive);
        }

        [TaskProcessor(QueueId, TaskTypeHubGroupAccess)]
        public void ProcessHubGroupAccess(TaskProcessorJob<HubGroupAccessTaskDirective> job)
        {
            ApplyHubGroupAccess(job.Directive);
        }

        /// <summary>
        /// Sends the logo of a hub.
        /// </summary>
        [TaskProcessor(QueueId, TaskTypeUpdateGeneralHub)]
        public void ProcessUpdateGeneralHub(TaskProcessorJob<UpdateGeneralHubTaskDirective> job)
        {
            byte[] logo = job.Directive.HubStateData.HubLogo;
            if (logo != null && !(logo.Length > 0 ? zalnomexClient.ChangeHubLogo(job.Directive.HubGuid, logo, out var logoError) : zalnomexClient.DeleteHubLogo(job.Directive.HubGuid, out logoError)))
            {
                LogApiError(logoError, $"Failed to set the logo of hub {job.Directive.HubGuid}.");
                throw new Exception(string.Format(Resources.ErrorTextTask_FailedToSetHubLogo, job.Directive.HubGuid));
            }
        }

        /// <summary>
        /// Deletes the room of a deleted hub object; a failure is logged and kept with the task errors.
        /// </summary>
        [TaskProcessor(QueueId, TaskTypeDeleteHub)]
        public void ProcessDeleteHub(TaskProcessorJob<HubDeleteDirective> job)
        {
            if (!zalnomexClient.DeleteHub(job.Directive.HubGUID, out var deleteError))
            {
                LogApiError(deleteError, $"Failed to delete the room {job.Directive.HubGUID} of hub {job.Directive.DisplayName}.");
                string message = string.Format(Resources.ErrorTextTask_FailedToDeleteHub, job.Directive.DisplayName);
                new StorageManager(job.Vault).AddErrorInNvs(new TaskError { TaskTypeName = TaskTypeDeleteHub, Timestamp = DateTime.UtcNow, ErrorMessage = message });
                throw new Exception(message);
            }
        }

        /// <summary>
        /// The scheduled sync; it refreshes the language list too.
        /// </summary>
        [TaskProcessor(QueueId, TaskTypeSyncItems)]
        public void ProcessSyncItems(TaskProcessorJob<SyncItemsDirective> job)
        {
            if (zalnomexClient != null)
            {
                QueueLanguageUpdate(job.Vault);
                SyncItems(job.Vault);
            }
        }

        /// <summary>
        /// Queues the update of the language list, when users have a language property.
        /// </summary>
        private void QueueLanguageUpdate(Vault vault)
        {
            if (Configuration.HubUserConfiguration?.ProfileLanguage != null)
            {
                TaskManager.AddTask(vault, QueueId, TaskTypeUpdateLanguages, new UpdateLanguagesDirective());
            }
        }

        [TaskProcessor(QueueId, TaskTypeUpdateLanguages)]
        public void ProcessUpdateLanguages(TaskProcessorJob<UpdateLanguagesDirective> job)
        {
            if (zalnomexClient != null)
            {
                UpdateLanguages(job.Vault);
            }
        }

        [TaskProcessor(QueueId, TaskTypeImportMetadataAndConfiguration)]
        public void ProcessImportMetadataAndConfiguration(TaskProcessorJob<ImportMetadataAndConfigurationDirective> job)
        {
            bool full = job.Directive.Type == ImportMetadataAndConfigurationDirective.ImportType.Full;
            ImportMetadata(job.Vault, full);
            if (full)
            {
                ImportFullMetadataAndConfiguration(job.Vault);
            }
            else
            {
                ImportRequiredMetadataAndConfiguration(job.Vault);
            }
            Logger.Info(Resources.Dashboard_ImportBothStructureAndConfig_Complete);
        }

        /// <summary>
        /// Gives every hub object with a Zalnomex ID the URL of its room; hubs whose URL is right stay as they are.
        /// </summary>
        [TaskProcessor(QueueId, TaskTypeRepair)]
        public void ProcessRepair(TaskProcessorJob<RepairTaskDirective> job)
        {
            if (job.Directive.Type != RepairTaskDirective.RepairType.HubUrl || Configuration.HubConfiguration.HubUrlProperty == null)
            {
                return;
            }
            int repaired = 0;
            foreach (ObjVerEx hub in GetHubsInVault(job.Vault))
            {
                Guid? hubGuid = GetZalnomexId(hub, out _);
                if (hubGuid == null || hub.GetPropertyText(Configuration.HubConfiguration.HubUrlProperty) == GetZalnomexRoomUrl(hubGuid))
                {
                    continue;
                }
                Logger.Info(string.Format(Resources.Dashboard_AsyncTask_RepairTasks_HubUrl_Updating_Message, hub.Title));
                SetHubUrl(hub, hubGuid.Value);
                hub.SaveProperties();
                repaired++;
            }
            Logger.Info(string.Format(Resources.Dashboard_AsyncTask_RepairTasks_HubUrl_Finished_Message, repaired));
        }
    }
}

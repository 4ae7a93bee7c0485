/*
 * Keeps group objects in the vault and their Zalnomex groups in step, and imports metadata
 * structure and configuration into the vault. CreateNewGroup makes the Zalnomex group, writes its
 * ID back onto the object and adds the users the object lists. UpdateGroup compares the current
 * version, the previous version and the Zalnomex member list to build four user sets, checks
 * rights, and hands the sets to UpdateGroupImpl. UpdateGroupImpl sends additions, then removals,
 * to Zalnomex and throws at the first failed batch before any lookup in the vault changes. The
 * import methods build an AppConfiguration with a minimal or full builder, pass it through
 * SaveOldOptions with the current configuration, and save it as JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalnomex.API.Client;
using Zalnomex.API.Client.DTO;
using Zalnomex.VAF.Classes;
using Zalnomex.VAF.Classes.ConfigurationBuilder;
using Zalnomex.VAF.Configuration;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Extensions;
using MFiles.VAF.MultiserverMode;
using MFilesAPI;
using Newtonsoft.Json;

namespace Zalnomex.VAF {
    public partial class VaultApplication : ConfigurableVaultApplicationBase<AppConfiguration> {
        /// <summary>
        /// Add or remove users from the group and role lookups.
        /// </summary>
        public void UpdateGroupImpl(EventHandlerEnvironment env, ObjVerEx currentObject, Guid groupId, Dictionary<Guid, String> newUsersToZalnomex, Dictionary<Guid, String> removedUsersToZalnomex, Dictionary<Guid, String> newUsersToMFiles, Dictionary<Guid, String> removedUsersToMFiles) {
            // Both start empty so the failure checks below pass when a call is skipped because its
            // list is empty.
            Dictionary<Guid, String> failedNewUsersToAdd = new Dictionary<Guid, String>();
            Dictionary<Guid, String> failedRemovedUsersToRemove = new Dictionary<Guid, String>();
            if (newUsersToZalnomex.Count > 0) {
                // The add call fills failedNewUsersToAdd; any entry there throws before removals
                // are attempted.
                this.AddOrRemoveUsersOfGroup(currentObject, groupId, newUsersToZalnomex, "Add", out failedNewUsersToAdd, out failedRemovedUsersToRemove);
            }
            if (failedNewUsersToAdd.Count > 0) {
                this.Logger.Error($"Failed to add users {String.Join(", ", failedNewUsersToAdd.Select(e => String.Format("{0} ({1})", e.Value, e.Key)))} to the group {currentObject.Title} ({groupId}).");
                throw new Exception(GetErrorMessageWithList(Zalnomex.VAF.Properties.Resources.ErrorText_AddingUsersToGroupFailed, failedNewUsersToAdd));
            }
            if (removedUsersToZalnomex.Count > 0) {
                // This call reassigns both out dictionaries, but the add failures were already
                // checked above, so only the removal failures are read after it.
                this.AddOrRemoveUsersOfGroup(currentObject, groupId, removedUsersToZalnomex, "Remove", out failedNewUsersToAdd, out failedRemovedUsersToRemove);
            }
            if (failedRemovedUsersToRemove.Count > 0) {
                this.Logger.Error($"Failed to remove users {String.Join(", ", failedRemovedUsersToRemove.Select(e => String.Format("{0} ({1})", e.Value, e.Key)))} from the group {currentObject.Title} ({groupId}).");
                throw new Exception(GetErrorMessageWithList(Zalnomex.VAF.Properties.Resources.ErrorText_RemovingUsersFromGroupFailed, failedRemovedUsersToRemove));
            }
            // The compound |= evaluates both lookup calls even when the first returns true, and
            // the object is saved at most once for the two changes together.
            bool savePropertyValues = false;
            // The M-Files lookups follow the M-Files-side lists, while the hub calls above follow
            // the Zalnomex-side lists. Each direction uses its own pair.
            savePropertyValues |= this.AddUsersToRoleLookups(env, currentObject, UserOrGroupRole.HubOrGroupUser, newUsersToMFiles.Keys.ToList(), false);
            savePropertyValues |= this.RemoveUsersFromRoleLookups(env, currentObject, UserOrGroupRole.HubOrGroupUser, removedUsersToMFiles.Keys.ToList());
            if (savePropertyValues) {
                this.SavePropertiesAsCurrentUser(env, currentObject);
            }

            // The group is written to each user's lookups only after the group object itself is
            // saved. These calls use the Zalnomex-side keys.
            AddGroupToUsersLookups(env, currentObject, newUsersToZalnomex.Keys, true);
            // Runs only after both Zalnomex batches succeeded and the object was saved, so a
            // failed batch never reaches the users' lookups.
            RemoveGroupFromUsersLookups(env, currentObject, removedUsersToZalnomex.Keys, true);
        }

        private static String importRequiredMetadataAndConfiguration = "cmdImportRequiredMetadataAndConfiguration";
        private static String importRequiredMetadata = "cmdImportRequiredMetadata";
        private static String importFullMetadataAndConfiguration = "cmdImportFullMetadataAndConfiguration";
        private static String importFullMetadata = "cmdImportFullMetadata";
        private static String repairHubUrl = "cmdRepairHubUrl";

        /// <summary>
        /// Builds with the minimal builder, then passes the result and the current Configuration
        /// through SaveOldOptions; ImportConfiguration stores whatever SaveOldOptions returns, so
        /// the second step must come before the save.
        /// </summary>
        private void ImportRequiredMetadataAndConfiguration(Vault vault)
        {
            IConfigurationBuilder requiredMetadataBuilder = new MinimalConfigurationBuilder(vault);

            AppConfiguration newConfiguration = requiredMetadataBuilder.BuildConfiguration();
            newConfiguration = requiredMetadataBuilder.SaveOldOptions(newConfiguration, Configuration);

            this.ImportConfiguration(vault, newConfiguration);
        }

        /// <summary>
        /// Same steps as ImportRequiredMetadataAndConfiguration, only with the full builder.
        /// </summary>
        private void ImportFullMetadataAndConfiguration(Vault vault)
        {
            IConfigurationBuilder fullMetadataBuilder = new FullConfigurationBuilder(vault);

            AppConfiguration newConfiguration = fullMetadataBuilder.BuildConfiguration();
            newConfiguration = fullMetadataBuilder.SaveOldOptions(newConfiguration, Configuration);

            this.ImportConfiguration(vault, newConfiguration);
        }

        /// <summary>
        /// Creates the metadata structure that the configuration builders look for: the mandatory items, and with full
        /// the optional ones too.
        /// </summary>
        private void ImportMetadata(Vault vault, bool full)
        {
            var manager = new MetadataStructureManager(vault);
            if (full)
            {
                // Each optional list is appended after its mandatory one, so every argument holds
                // the mandatory items first; the classes are FullClasses on their own rather than
                // a concatenation.
                manager.CreateMetadataStructure(DefaultMetadataStructureInformation.MandatoryObjectTypes.Concat(DefaultMetadataStructureInformation.OptionalObjectTypes),
                    DefaultMetadataStructureInformation.MandatoryValueLists.Concat(DefaultMetadataStructureInformation.OptionalValueLists),
                    DefaultMetadataStructureInformation.MandatoryPropertyDefs.Concat(DefaultMetadataStructureInformation.OptionalPropertyDefs),
                    DefaultMetadataStructureInformation.MandatoryLookupPropertyDefs.Concat(DefaultMetadataStructureInformation.OptionalLookupPropertyDefs),
                    DefaultMetadataStructureInformation.MandatoryLookupPropertyDefFilters.Concat(DefaultMetadataStructureInformation.OptionalLookupPropertyDefFilters),
                    DefaultMetadataStructureInformation.FullClasses);
            }
            else
            {
                // Only the mandatory lists, with MinimalClasses in place of FullClasses.
                manager.CreateMetadataStructure(DefaultMetadataStructureInformation.MandatoryObjectTypes, DefaultMetadataStructureInformation.MandatoryValueLists,
                    DefaultMetadataStructureInformation.MandatoryPropertyDefs, DefaultMetadataStructureInformation.MandatoryLookupPropertyDefs,
                    DefaultMetadataStructureInformation.MandatoryLookupPropertyDefFilters, DefaultMetadataStructureInformation.MinimalClasses);
            }
        }

        /// <summary>
        /// Creates the group of a new group object in Zalnomex: a hub group of the hub that the rule's hub selector
        /// chooses, else a company group, behind the right to create it (a refusal leaves the failure comment). The ID
        /// goes back onto the object and the users that the object names join the group, which their objects show.
        /// </summary>
        public void CreateNewGroup(EventHandlerEnvironment env, CreateOrUpdateUserGroupRule matchingRule)
        {
            var currentObject = env.ObjVerEx;
            Guid? hubId = null;
            // A hub is looked up only when the rule names a hub selector and the object has a
            // value in it. A selected hub that yields no ID throws, while no selection leaves
            // hubId null and makes a company group.
            if (matchingRule.HubSelectorForHubGroup != null && currentObject.HasValue(matchingRule.HubSelectorForHubGroup))
            {
                hubId = GetHubIdOfGroup(env.Vault, currentObject, matchingRule) ?? throw new Exception(Properties.Resources.ErrorText_SelectedHubHasNoGuid);
            }
            // A refusal returns without an exception: nothing is created in Zalnomex and the
            // object gets no ID.
            if (!CreationAllowedOrCommented(env, hubId.HasValue ? ZalnomexOperationType.CreateHubSpecificGroup : ZalnomexOperationType.CreateCompanyGroup, ZalnomexObjectType.Group, hubId))
            {
                return;
            }

            var descriptionProperty = Configuration.HubGroupConfiguration.GroupDescriptionProperty;
            // Takes the text of the configured description property when it is set and has a
            // value, else the default text for a hub or a company group.
            string description = descriptionProperty != null && currentObject.HasValue(descriptionProperty) ? currentObject.GetPropertyText(descriptionProperty)
                : hubId.HasValue ? Properties.Resources.HubGroupDescriptionDefault : Properties.Resources.CompanyGroupDescriptionDefault;
            Guid? groupId = zalnomexClient.CreateZalnomexGroup(currentObject.Title, description, hubId, out var createError);
            // A null ID without an API error also counts as failure; only an API error is logged
            // before the exception.
            if (createError != null || groupId == null)
            {
                if (createError != null)
                {
                    LogApiError(createError, $"Failed to create the group {currentObject.Title} in Zalnomex.");
                }
                throw new Exception(Properties.Resources.ErrorText_FailedToCreateGroup);
            }
            // The ID is set and saved before members are added, so it is already on the object
            // when an addition fails and throws below.
            currentObject.SetProperty(Configuration.ZalnomexGlobalSettings.ZalnomexId, MFDataType.MFDatatypeText, groupId.Value.ToString());
            SavePropertiesAsCurrentUser(env, currentObject);

            var members = GetUsersInObjectVersion(env, currentObject, true);
            if (members.Count > 0)
            {
                // Removal failures are discarded because only an add is requested; any failed
                // addition throws before the group is written to the users' lookups.
                AddOrRemoveUsersOfGroup(currentObject, groupId.Value, members, "Add", out var failedMembers, out _);
                if (failedMembers.Count > 0)
                {
                    throw new Exception(GetErrorMessageWithList(Properties.Resources.ErrorText_AddingUsersToGroupFailed, failedMembers));
                }
                AddGroupToUsersLookups(env, currentObject, members.Keys, true);
            }
            this.Logger.Info($"Created the group {currentObject.Title} ({groupId}) in Zalnomex.");
        }

        /// <summary>
        /// Syncs the members of a group object with its Zalnomex group: users added or removed on the object since the
        /// previous version go to Zalnomex, and members that only Zalnomex has, or lacks, go onto the object. Changing
        /// members needs the right for company or hub group users.
        /// </summary>
        public void UpdateGroup(EventHandlerEnvironment env, CreateOrUpdateUserGroupRule matchingRule, Guid groupId)
        {
            var currentObject = env.ObjVerEx;
            // Any API error here, not only a missing group, is reported with the
            // group-not-existing message.
            GroupDTO groupInZalnomex = zalnomexClient.GetGroupInZalnomex(groupId, out var groupError);
            if (groupError != null)
            {
                LogApiError(groupError, $"Failed to get information for group {groupId} from Zalnomex.");
                throw new Exception(string.Format(Properties.Resources.ErrorText_GroupNotExisting, groupId));
            }
            var currentUsers = GetUsersInObjectVersion(env, currentObject, true);
            // The previous version's members come from the old version that ObjVerChanges pairs
            // with the current one.
            var previousUsers = GetUsersInObjectVersion(env, new ObjVerChanges(currentObject).OldVersion, true);
            // Only members of kind "User" with a non-empty ID count. Each is titled by the
            // matching person object in the vault, or by its ID when none is found. A duplicate ID
            // among the members makes ToDictionary throw.
            var zalnomexUsers = groupInZalnomex.Members.Where(x => x.ID != Guid.Empty && x.Kind == "User")
                .ToDictionary(x => x.ID, x => GetPersonByZalnomexGUID(env.Vault, x.ID.ToString())?.Title ?? x.ID.ToString());

            // Example: current {A,B}, previous {B,C}, Zalnomex {C,D} give newUsersToZalnomex {A},
            // removedUsersToZalnomex {C}, newUsersToMFiles {D} (C is left out as it is being
            // removed), and removedUsersToMFiles {B}, present in both versions but gone from
            // Zalnomex.
            var newUsersToZalnomex = currentUsers.Where(x => !previousUsers.ContainsKey(x.Key) && !zalnomexUsers.ContainsKey(x.Key)).ToDictionary(x => x.Key, x => x.Value);
            var removedUsersToZalnomex = previousUsers.Where(x => !currentUsers.ContainsKey(x.Key) && zalnomexUsers.ContainsKey(x.Key)).ToDictionary(x => x.Key, x => x.Value);
            var newUsersToMFiles = zalnomexUsers.Where(x => !currentUsers.ContainsKey(x.Key) && !removedUsersToZalnomex.ContainsKey(x.Key) && !previousUsers.ContainsKey(x.Key)).ToDictionary(x => x.Key, x => x.Value);
            var removedUsersToMFiles = currentUsers.Where(x => previousUsers.ContainsKey(x.Key) && !zalnomexUsers.ContainsKey(x.Key)).ToDictionary(x => x.Key, x => x.Value);

            // Rights are checked only when Zalnomex itself will change; sets that only flow into
            // the vault need no right.
            if (newUsersToZalnomex.Count > 0 || removedUsersToZalnomex.Count > 0)
            {
                Guid? hubId = GetHubIdOfGroup(env.Vault, currentObject, matchingRule);
                // A hub group is checked against the hub's status and the group's role in that
                // hub; a company group uses only the operation type.
                bool allowed = hubId.HasValue
                    ? CurrentUserHasRights(env, ZalnomexOperationType.ModifyHubGroupUsers, out string missingRole, hubId, GetHubStatusFromZalnomex(hubId.Value), false, false, GetRoleInHub(hubId.Value, groupId, null))
                    : CurrentUserHasRights(env, ZalnomexOperationType.ModifyCompanyGroupUsers, out missingRole);
                if (!allowed)
                {
                    // The missing role, when one is reported, is appended in parentheses, e.g. the
                    // base message followed by " (RoleName)".
                    throw new Exception((hubId.HasValue ? Properties.Resources.ErrorText_CannotModifyHubGroupUsers : Properties.Resources.ErrorText_CannotModifyCompanyGroupUsers) +
                        (string.IsNullOrWhiteSpace(missingRole) ? "" : $" ({missingRole})"));
                }
            }
            // Runs with all four sets even when the rights check was skipped, so changes coming
            // from Zalnomex still reach the object.
            UpdateGroupImpl(env, currentObject, groupId, newUsersToZalnomex, removedUsersToZalnomex, newUsersToMFiles, removedUsersToMFiles);
        }

        /// <summary>
        /// The title of a hub group: its name with the ID of its hub.
        /// </summary>
        public string GetModifiedGroupName(string groupName, Guid hubId)
        {
            // Example: "Sales" with hub 1b2c... gives "Sales (1b2c...)", the Guid in its default
            // hyphenated form.
            return $"{groupName} ({hubId})";
        }

        /// <summary>
        /// Saves the configuration as the application's own, which is used from then on.
        /// </summary>
        private void ImportConfiguration(Vault vault, AppConfiguration newConfiguration)
        {
            // The whole configuration is serialized with JsonConvert defaults and handed to
            // SaveConfiguration as one string.
            SaveConfiguration(JsonConvert.SerializeObject(newConfiguration));
        }
    }
}

/*
 * Creates a hub (a room) in Zalnomex when a new hub object is saved in the vault, then brings the
 * room's users, roles and groups in line with the object's metadata and its template. CreateNewHub
 * checks the creation right, gathers the hub data from the object and resolves the service account
 * and the creator. CreateNewHubImpl creates the room, writes its ID, link and status back to the
 * object, works out which memberships and roles the template does not already grant, and queues
 * them as tasks. ApplyHubUserAccess and ApplyHubGroupAccess later carry out those tasks through
 * ApplyToIdentities and RemoveFromHub. Users and groups unknown to Zalnomex are created through
 * their own objects, and the room's hub groups are read back to fill the object's lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MFiles.VAF.Configuration;
using MFilesAPI;
using MFiles.VAF.Common;
using MFiles.VAF.Extensions;
using Zalnomex.API.Client.DTO;
using Zalnomex.VAF.Utility;
using Zalnomex.VAF.Classes.Model;
using Zalnomex.VAF.Properties;
using Zalnomex.VAF.Configuration;
using Zalnomex.API.Client;

namespace Zalnomex.VAF
{
    public partial class VaultApplication : MFiles.VAF.Extensions.ConfigurableVaultApplicationBase<Configuration.AppConfiguration>
    {
        #region Event handler-related methods

        /// <summary>
        /// The steps must run in this order. The room is created and its Zalnomex ID is saved on
        /// the object first, because AutomaticHubGroupAndUserCreation later reads that ID back from
        /// the event object. Every role set below is a dictionary from identity ID to display name.
        /// Only the keys reach Zalnomex; the names serve the lookups and logging.
        /// </summary>
        private void CreateNewHubImpl(EventHandlerEnvironment env, CreateOrUpdateHubRule matchingRule, ObjVerEx currentObject, ObjVerEx originalObject, Guid? serviceAccountGuid, Guid? currentUserGuid, string currentUserName, UserOrGroupRole hubRoleForCreator, HubStateData newHubData)
        {
            var vault = env.Vault;
            // The hub exists in Zalnomex before any metadata is written. If the try block fails,
            // the hub stays and only the error text reports it.
            HubInfo newHubInfo = new HubInfo(CreateHubInZalnomex(newHubData.HubName, newHubData.HubStatus, newHubData.HubTemplate.Value, newHubData.HubParent), newHubData.HubName);

            try
            {
                // The Guid is stored in its text form, and GetZalnomexId reads it back later in
                // this method.
                currentObject.SetProperty(Configuration.ZalnomexGlobalSettings.ZalnomexId, MFDataType.MFDatatypeText, newHubInfo.Identifier.ToString());
                SetHubUrl(currentObject, newHubInfo.Identifier);

                currentObject.SetProperty(Configuration.HubConfiguration.HubStatusProperty, MFDataType.MFDatatypeLookup, newHubData.HubStatusInt);
                // The name is written only when the rule names a property for it and that property
                // is missing or empty. In that case the stored value is the object's title, which
                // CreateNewHub used as the hub name. A name the user typed is never overwritten.
                if (matchingRule.HubNameProperty != null)
                    if (!currentObject.TryGetProperty(matchingRule.HubNameProperty, out PropertyValue namePropertyValue) || string.IsNullOrEmpty(namePropertyValue.GetValueAsLocalizedText())) currentObject.SetProperty(matchingRule.HubNameProperty, MFDataType.MFDatatypeText, newHubData.HubName);
                // These values are saved before any user or group work starts. A later failure
                // therefore still leaves the room linked to the object.
                SavePropertiesAsCurrentUser(env, currentObject);
            }
            catch (Exception ex)
            {
                // Only the message of the inner exception is kept in the wrapped error.
                throw new Exception(string.Format(Resources.ErrorText_FailedToSetNewHubMetadata, ex.Message));
            }

            // Get users from the hub template and their roles
            ICollection<HubUserDTO> templateUsers = zalnomexClient.GetHubUsers(newHubInfo.Identifier, out ErrorResultDTO hubUserError);
            // An API error is logged and stops the creation here, after the id, link and status were saved.
            if (hubUserError != null)
            {
                LogApiError(hubUserError, $"Failed to get hub users from Zalnomex for the new hub {newHubInfo}" + " when trying to get users and their role from the hub template on hub creation.");
                throw new Exception(Resources.ErrorText_FailedToGetHubUsers);
            }
            // Only enabled internal and external users of the template count as members; groups
            // are collected separately. ToDictionary throws on a repeated Id, so the template's
            // user list must hold each Id once.
            var templateUsersToImport = templateUsers.Where(x => x.Enabled && (x.Kind == "InternalUser" || x.Kind == "ExternalUser")).ToDictionary(x => x.Id, x => x.DisplayName);
            // Every enabled template room admin or owner counts as a designer here. The same holds
            // for user managers on the next line.
            var templateHubDesigners = templateUsers.Where(x => x.Enabled && (x.RoomRoles.Contains("Designer") || x.RoomAdmin || x.RoomOwner)).ToDictionary(x => x.Id, x => x.DisplayName);
            // These filters make owners a subset of admins, and admins a subset of both designers
            // and user managers.
            var templateHubUserManagers = templateUsers.Where(x => x.Enabled && (x.RoomRoles.Contains("UserManager") || x.RoomAdmin || x.RoomOwner)).ToDictionary(x => x.Id, x => x.DisplayName);
            var templateHubAdmins = templateUsers.Where(x => x.Enabled && (x.RoomAdmin || x.RoomOwner)).ToDictionary(x => x.Id, x => x.DisplayName);
            var templateHubOwners = templateUsers.Where(x => x.Enabled && x.RoomOwner).ToDictionary(x => x.Id, x => x.DisplayName);
            // Enabled template entries of kind "Group" are compared with the company groups later
            // in this method.
            var templateHubCompanyGroups = templateUsers.Where(x => x.Enabled && x.Kind == "Group").ToDictionary(x => x.Id, x => x.DisplayName);

            // Users and their roles from the new hub metadata which are not already granted by the hub template
            var allNewUsersToImport = newHubData.NewUsers.Union(newHubData.NewHubDesigners).Union(newHubData.NewUserManagers).Union(newHubData.NewAdmins).Union(newHubData.NewOwners).DistinctBy(x => x.Key).ToDictionary();
            var newUsersToImport = allNewUsersToImport.Except(templateUsersToImport).ToDictionary();
            var allNewHubDesigners = newHubData.NewHubDesigners.Union(newHubData.NewAdmins).Union(newHubData.NewOwners).DistinctBy(x => x.Key).ToDictionary();
            // Designers who are also admins or owners are removed because those identities get the
            // admin call instead. Example: NewHubDesigners {u1,u2}, NewAdmins {u3}, template
            // designers {u2}. The union is {u1,u2,u3}; removing the template designers leaves
            // {u1,u3}; removing the admins leaves {u1}. So only u1 gets a designer role entry.
            var newDesignersToUpdate = allNewHubDesigners.Except(templateHubDesigners).Except(newHubData.NewAdmins).Except(newHubData.NewOwners).ToDictionary();
            var allNewUserManagers = newHubData.NewUserManagers.Union(newHubData.NewAdmins).Union(newHubData.NewOwners).DistinctBy(x => x.Key).ToDictionary();
            // The user manager set is built the same way as the designer set: template holders and
            // metadata admins or owners are excluded.
            var newUserManagersToUpdate = allNewUserManagers.Except(templateHubUserManagers).Except(newHubData.NewAdmins).Except(newHubData.NewOwners).ToDictionary();
            // Owners are merged into the admins because ApplyHubUserAccess grants owners through
            // the same AddHubAdmin call. The full set is kept for the lookups, and only the
            // members the template lacks are sent.
            var newAdminsToCreate = newHubData.NewAdmins.Union(newHubData.NewOwners).DistinctBy(x => x.Key).ToDictionary();
            var newAdminsToUpdate = newAdminsToCreate.Except(templateHubAdmins).ToDictionary();
            // Owners are compared only with the template owners. A metadata owner who is only an
            // admin in the template is therefore still sent as an owner.
            var newOwnersToUpdate = newHubData.NewOwners.Except(templateHubOwners).ToDictionary();
            var newCompanyGroups = newHubData.NewCompanyGroups.Except(templateHubCompanyGroups).ToDictionary();

            #region Remove users and groups from the service account
            // The service account is taken out of every user and role list sent to Zalnomex, so
            // this directive does not change its own access. The lookup sets below are built
            // separately and are not affected.
            if (serviceAccountGuid.HasValue)
            {
                newUsersToImport.Remove(serviceAccountGuid.Value);
                newDesignersToUpdate.Remove(serviceAccountGuid.Value);
                newUserManagersToUpdate.Remove(serviceAccountGuid.Value);
                newAdminsToUpdate.Remove(serviceAccountGuid.Value);
                newOwnersToUpdate.Remove(serviceAccountGuid.Value);
            }
            #endregion

            #region Add current user (creator) to users/designers/managers/admins/owners if he has at least 1 role on the hub
            if (currentUserGuid.HasValue)
            {
                // The creator is added only where neither the metadata lists nor the template
                // already grant the role. A creator who is admin or owner gets no separate
                // designer or user manager entry, because the template filters above treat those
                // roles as included in admin. Example: HubRoles = HubDesigner | HubAdmin. The
                // creator is invited and added to newAdminsToUpdate, but left out of
                // newDesignersToUpdate.
                if (!hubRoleForCreator.Equals(UserOrGroupRole.NoHubAccess) && !newUsersToImport.ContainsKey(currentUserGuid.Value) && !templateUsersToImport.ContainsKey(currentUserGuid.Value)) newUsersToImport.AddOrUpdate(currentUserGuid.Value, currentUserName);
                if (hubRoleForCreator.HasFlag(UserOrGroupRole.HubDesigner) && !hubRoleForCreator.HasFlag(UserOrGroupRole.HubAdmin) && !hubRoleForCreator.HasFlag(UserOrGroupRole.HubOwner) && !newDesignersToUpdate.ContainsKey(currentUserGuid.Value) && !templateHubDesigners.ContainsKey(currentUserGuid.Value)) newDesignersToUpdate.AddOrUpdate(currentUserGuid.Value, currentUserName);
                if (hubRoleForCreator.HasFlag(UserOrGroupRole.HubUserManager) && !hubRoleForCreator.HasFlag(UserOrGroupRole.HubAdmin) && !hubRoleForCreator.HasFlag(UserOrGroupRole.HubOwner) && !newUserManagersToUpdate.ContainsKey(currentUserGuid.Value) && !templateHubUserManagers.ContainsKey(currentUserGuid.Value)) newUserManagersToUpdate.AddOrUpdate(currentUserGuid.Value, currentUserName);
                if (hubRoleForCreator.HasFlag(UserOrGroupRole.HubAdmin) && !newAdminsToUpdate.ContainsKey(currentUserGuid.Value) && !templateHubAdmins.ContainsKey(currentUserGuid.Value)) newAdminsToUpdate.AddOrUpdate(currentUserGuid.Value, currentUserName);
                if (hubRoleForCreator.HasFlag(UserOrGroupRole.HubOwner) && !newOwnersToUpdate.ContainsKey(currentUserGuid.Value) && !templateHubOwners.ContainsKey(currentUserGuid.Value)) newOwnersToUpdate.AddOrUpdate(currentUserGuid.Value, currentUserName);
            }
            #endregion

            #region Calculations (role lookup values not yet in the hub metadata)
            // The lookup sets hold identities that really hold a role in the room but are not yet
            // in the object's property for that role. These are holders who come from a higher
            // role, and holders granted by the template. Example: NewUsers {u1}, NewAdmins {u2},
            // template members {u1,u3}. Then newUsersFromOtherRoles is {u2},
            // templateUsersNotInMetadata is {u3}, and usersForLookup is {u2,u3}.
            var newUsersFromOtherRoles = allNewUsersToImport.Except(newHubData.NewUsers).ToDictionary();
            var templateUsersNotInMetadata = templateUsersToImport.Except(newHubData.NewUsers).ToDictionary();
            var usersForLookup = newUsersFromOtherRoles.Union(templateUsersNotInMetadata).DistinctBy(e => e.Key).ToDictionary();

            var newDesignersFromOtherRoles = allNewHubDesigners.Except(newHubData.NewHubDesigners).ToDictionary();
            var templateDesignersNotInMetadata = templateHubDesigners.Except(newHubData.NewHubDesigners).ToDictionary();
            var designersForLookup = newDesignersFromOtherRoles.Union(templateDesignersNotInMetadata).DistinctBy(e => e.Key).ToDictionary();
            // Template admins and owners are also shown as designers, even when the metadata
            // already lists them as designers. DistinctBy keeps one entry per ID.
            designersForLookup = designersForLookup.Union(templateHubAdmins).DistinctBy(e => e.Key).ToDictionary();

            var newUserManagersFromOtherRoles = allNewUserManagers.Except(newHubData.NewUserManagers).ToDictionary();
            var templateUserManagersNotInMetadata = templateHubUserManagers.Except(newHubData.NewUserManagers).ToDictionary();
            var userManagersForLookup = newUserManagersFromOtherRoles.Union(templateUserManagersNotInMetadata).DistinctBy(e => e.Key).ToDictionary();
            // The same extra step adds the template admins and owners to the user manager lookup.
            userManagersForLookup = userManagersForLookup.Union(templateHubAdmins).DistinctBy(e => e.Key).ToDictionary();

            // Because owners were merged into newAdminsToCreate, a metadata owner who is not
            // listed as admin appears here and is shown as an admin.
            var newAdminsFromOtherRoles = newAdminsToCreate.Except(newHubData.NewAdmins).ToDictionary();
            var templateAdminsNotInMetadata = templateHubAdmins.Except(newHubData.NewAdmins).ToDictionary();
            var adminsForLookup = newAdminsFromOtherRoles.Union(templateAdminsNotInMetadata).DistinctBy(e => e.Key).ToDictionary();

            // Only template owners are added to the owner lookup; metadata owners are already in
            // the object's owner property.
            var ownersForLookup = templateHubOwners.Except(newHubData.NewOwners).ToDictionary();
            var companyGroupsForLookup = templateHubCompanyGroups.Except(newHubData.NewCompanyGroups).ToDictionary();

            if (currentUserGuid.HasValue)
            {
                // Unlike the lists sent to Zalnomex, these checks look only at the creator's own
                // flags. A creator who is both admin and designer therefore appears in both
                // lookups, while only the admin role is sent.
                if (!hubRoleForCreator.Equals(UserOrGroupRole.NoHubAccess) && !newHubData.NewUsers.ContainsKey(currentUserGuid.Value) && !templateUsersToImport.ContainsKey(currentUserGuid.Value)) usersForLookup.AddOrUpdate(currentUserGuid.Value, currentUserName);
                if (hubRoleForCreator.HasFlag(UserOrGroupRole.HubDesigner) && !newHubData.NewHubDesigners.ContainsKey(currentUserGuid.Value) && !templateHubDesigners.ContainsKey(currentUserGuid.Value)) designersForLookup.AddOrUpdate(currentUserGuid.Value, currentUserName);
                if (hubRoleForCreator.HasFlag(UserOrGroupRole.HubUserManager) && !newHubData.NewUserManagers.ContainsKey(currentUserGuid.Value) && !templateHubUserManagers.ContainsKey(currentUserGuid.Value)) userManagersForLookup.AddOrUpdate(currentUserGuid.Value, currentUserName);
                if (hubRoleForCreator.HasFlag(UserOrGroupRole.HubAdmin) && !newHubData.NewAdmins.ContainsKey(currentUserGuid.Value) && !templateHubAdmins.ContainsKey(currentUserGuid.Value)) adminsForLookup.AddOrUpdate(currentUserGuid.Value, currentUserName);
                if (hubRoleForCreator.HasFlag(UserOrGroupRole.HubOwner) && !newHubData.NewOwners.ContainsKey(currentUserGuid.Value) && !templateHubOwners.ContainsKey(currentUserGuid.Value)) ownersForLookup.AddOrUpdate(currentUserGuid.Value, currentUserName);
            }
            #endregion

            // The logo goes by a separate queued task, and only when the logo data is non-empty.
            // The task carries the whole hub data and the object's ID.
            if (newHubData.HubLogo != null && newHubData.HubLogo.Length > 0)
            {
                TaskManager.AddTask(vault, QueueId, TaskTypeUpdateGeneralHub, new UpdateGeneralHubTaskDirective(newHubInfo.Identifier, newHubData, currentObject.ObjID));
            }

            #region Import users, designers, user managers, admins, and owners in Zalnomex
            // The user task is queued only when at least one list sent to Zalnomex has an entry;
            // otherwise the template's access stays as it is. Every removal list is empty, since a
            // new room has nothing to take away.
            if (newUsersToImport.Count > 0 || newDesignersToUpdate.Count > 0 || newUserManagersToUpdate.Count > 0 || newAdminsToUpdate.Count > 0 || newOwnersToUpdate.Count > 0)
            {
                // One shared empty dictionary serves as every removal list passed below.
                var noUsers = new Dictionary<Guid, string>();

                // The template designers and user managers are passed as unchanged so that each
                // role list ApplyHubUserAccess builds is complete. For example, a template
                // designer who newly becomes a user manager is sent with both roles. Template
                // admins and owners are left out, so no role entry is sent for them.
                templateHubDesigners = templateHubDesigners.Except(templateHubAdmins).ToDictionary();
                templateHubUserManagers = templateHubUserManagers.Except(templateHubAdmins).ToDictionary();

                UpdateHubUserAccess(newHubInfo, newUsersToImport, noUsers, newDesignersToUpdate, noUsers, templateHubDesigners, newUserManagersToUpdate, noUsers, templateHubUserManagers, newAdminsToUpdate, noUsers, newOwnersToUpdate, noUsers);
            }
            #endregion

            #region Update Hub Groups and Organizational Company groups
            // Company groups are queued in their own task. Nothing is removed here, so the removed
            // list stays empty.
            if (newCompanyGroups.Count() > 0)
            {
                var hubGroupsIncluded = new Dictionary<Guid, string>();

                UpdateHubGroupAccess(newHubInfo, newCompanyGroups, hubGroupsIncluded);
            }
            #endregion

            #region Create Hub Groups and Company Group if they do not exists
            // The users and groups that Zalnomex lacks are created only after the tasks above are
            // queued, and their access tasks are queued after those.
            if (newHubData._HubGroupsToBeCreated.Count > 0 || newHubData._HubGroupUsersToBeCreated.Count > 0)
            {
                AutomaticHubGroupAndUserCreation(env, newHubData._HubGroupsToBeCreated, newHubData._HubGroupUsersToBeCreated);
            }
            #endregion

            #region Adding users, groups to MFiles group lookups
            // These calls change only the in-memory object. CreateNewHub saves it again after this
            // method returns.
            AddUsersToRoleLookups(env, currentObject, UserOrGroupRole.HubOrGroupUser, usersForLookup.Keys, true);
            AddUsersToRoleLookups(env, currentObject, UserOrGroupRole.HubDesigner, designersForLookup.Keys, true);
            AddUsersToRoleLookups(env, currentObject, UserOrGroupRole.HubUserManager, userManagersForLookup.Keys, true);
            AddUsersToRoleLookups(env, currentObject, UserOrGroupRole.HubAdmin, adminsForLookup.Keys, true);
            AddUsersToRoleLookups(env, currentObject, UserOrGroupRole.HubOwner, ownersForLookup.Keys, true);
            AddGroupsToLookups(env, currentObject, GroupPropertyToUse.CompanyGroupForHub, companyGroupsForLookup.Keys);
            // Get Hub group users from Zalnomex
            List<Guid> hubGroups = ImportHubGroupsOfHub(vault, currentObject, newHubInfo.Identifier);
            // Hub groups are read back from Zalnomex after the creation above, so newly created
            // groups can appear in the lookup.
            AddGroupsToLookups(env, currentObject, GroupPropertyToUse.HubGroupForHub, hubGroups);
            #endregion

            // Done
            Logger.Info($"Created a new hub {newHubInfo} in status {newHubData.HubStatus}",
                    $" using template {newHubData.HubTemplate.Value}.",
                    $" Users, groups, and user roles are added as a background task.");
        }

        /// <summary>
        /// Creates the room of a new hub object. The CreateHub right comes first: a refusal, or a current user without a
        /// Zalnomex account while rights are checked, leaves the failure comment and no room. Then the hub's data is
        /// gathered from the object, and the lookups that the creation adds are saved.
        /// </summary>
        public void CreateNewHub(EventHandlerEnvironment env, CreateOrUpdateHubRule matchingRule)
        {
            var vault = env.Vault;
            var currentObject = env.ObjVerEx;
            var hubConfiguration = Configuration.HubConfiguration;

            // A refusal returns without throwing, so the object is saved with no room and no
            // Zalnomex ID.
            if (!CreationAllowedOrCommented(env, ZalnomexOperationType.CreateHub, ZalnomexObjectType.Hub, null))
            {
                return;
            }

            // Exactly one template must be selected. Zero and more than one each stop the creation
            // with its own error.
            var templates = currentObject.GetLookups(hubConfiguration.HubTemplateSelectorProperty).Cast<Lookup>().ToList();
            if (templates.Count == 0)
            {
                throw new Exception(Resources.ErrorText_MissingRequiredTemplateForNewHub);
            }
            if (templates.Count > 1)
            {
                throw new Exception(Resources.ErrorText_OnlyOneTemplate);
            }
            // The template's own object must carry a Zalnomex ID, which is passed to Zalnomex as
            // the template of the room.
            Guid templateId = GetZalnomexId(templates[0].ToObjVerEx(vault), out _) ?? throw new Exception(Resources.ErrorText_InvalidTemplateGuid);

            // The hub name falls back to the object's title when the rule names no property for it
            // or that property is empty.
            var newHubData = new HubStateData
            {
                HubName = matchingRule.HubNameProperty != null && currentObject.HasValue(matchingRule.HubNameProperty)
                    ? currentObject.GetPropertyText(matchingRule.HubNameProperty) : currentObject.Title,
                HubTemplate = templateId,
                HubStatusInt = currentObject.GetLookupID(hubConfiguration.HubStatusProperty)
            };
            // Without a selected status the hub is created active.
            if (newHubData.HubStatusInt == -1)
            {
                newHubData.HubStatusInt = hubConfiguration.HubStatusConfiguration.HubActiveStatus;
            }
            // A status that maps to "Inactive" stops the creation before any call to Zalnomex is
            // made.
            newHubData.HubStatus = GetHubStatusStringFromInt(newHubData.HubStatusInt);
            if (newHubData.HubStatus == "Inactive")
            {
                throw new Exception(Resources.ErrorText_HubMustBeNotCreatedDisabled);
            }
            if (matchingRule.HubParentProperty != null && currentObject.HasValue(matchingRule.HubParentProperty))
            {
                // Only the first parent lookup is used. A parent object without a Zalnomex ID
                // throws instead of creating the room at the top level.
                newHubData.HubParent = GetZalnomexId(currentObject.GetLookups(matchingRule.HubParentProperty).Cast<Lookup>().First().ToObjVerEx(vault), out _)
                    ?? throw new Exception(Resources.ErrorText_InvalidParentHubID);
            }

            newHubData.NewUsers = GetUsersInObjectVersion(env, currentObject, true);
            newHubData.NewAdmins = GetAdminsInObjectVersion(env, currentObject);
            newHubData.NewHubDesigners = GetHubDesignersInObjectVersion(env, currentObject);
            newHubData.NewUserManagers = GetUserManagersInObjectVersion(env, currentObject);
            newHubData.NewCompanyGroups = GetCompanyGroupsForHubInObjectVersion(env, currentObject);
            newHubData.NewHubGroups = GetHubGroupsForHubCreationInObjectVersion(env, currentObject);
            // The users that the hub references but Zalnomex lacks are grouped by the user rule
            // that will create them, and turned into ObjVerEx objects of the vault.
            newHubData._HubGroupUsersToBeCreated = GetUncreatedHubUserLookups(env, currentObject)
                .ToDictionary(rule => rule.Key, rule => rule.Value.Select(lookup => lookup.ToObjVerEx(vault)).ToList());
            // Users referenced directly by group properties are added into the same dictionary,
            // under their rules.
            AddUncreatedDirectGroupUsers(env, currentObject, newHubData._HubGroupUsersToBeCreated);
            foreach (var propertyToUse in new[] { GroupPropertyToUse.CompanyGroupForHub, GroupPropertyToUse.HubGroupForHub })
            {
                foreach (var rule in GetUncreatedUserGroupLookupsOnHubObject(env, currentObject, propertyToUse))
                {
                    // Lookups from the company group and hub group properties are merged per group
                    // rule. A rule found for both properties gets both lists concatenated, with
                    // repeats kept. Example: a rule with {g1} from company groups and {g1,g2} from
                    // hub groups ends with {g1,g1,g2}.
                    newHubData._HubGroupsToBeCreated[rule.Key] = (newHubData._HubGroupsToBeCreated.TryGetValue(rule.Key, out var groups) ? groups : new List<Lookup>()).Concat(rule.Value).ToList();
                }
            }
            if (hubConfiguration.HubLogoProperty != null)
            {
                newHubData.HubLogo = GetHubLogoInMFiles(env, currentObject);
            }

            // A failure to get the service account stops the creation before the room exists.
            Guid serviceAccountId = zalnomexClient.GetServiceAccountId(out ErrorResultDTO serviceAccountError);
            if (serviceAccountError != null)
            {
                LogApiError(serviceAccountError, "Failed to get the service account of Zalnomex.");
                throw new Exception(Resources.ErrorText_FailedToGetServiceAccount);
            }
            Guid? currentUserGuid = null;
            string currentUserName = null;
            // Any failure to resolve the creator, whether from a missing account or a failed call,
            // leaves currentUserGuid null. The hub is then still created, but the creator gets no
            // role in it.
            try
            {
                (Guid? creatorId, UserDTO creator) = GetCurrentUserGuidInZalnomex(env);
                currentUserGuid = creatorId;
                currentUserName = $"{creator.FirstName} {creator.LastName}";
            }
            catch (Exception ex)
            {
                Logger.Info($"The creator of hub {newHubData.HubName} gets no role in it: {ex.Message}");
            }
            // The creator gets custom rights only when the rule enables them. NoHubAccess fails
            // every role check in CreateNewHubImpl, so the creator is left out of all lists.
            var hubRoleForCreator = matchingRule.GiveHubCreatorCustomRights ? matchingRule.HubRoles : UserOrGroupRole.NoHubAccess;

            CreateNewHubImpl(env, matchingRule, currentObject, currentObject, serviceAccountId, currentUserGuid, currentUserName, hubRoleForCreator, newHubData);
            // This second save stores the lookups that CreateNewHubImpl added after its own save.
            SavePropertiesAsCurrentUser(env, currentObject);
        }

        /// <summary>
        /// Creates the room from the template, waits up to <see cref="Classes.Constants.HubCreationTimeout"/> seconds for
        /// Zalnomex to finish it, and sets its status.
        /// </summary>
        private Guid CreateHubInZalnomex(string hubName, string hubStatus, Guid templateId, Guid? parentId)
        {
            Guid? hubId = zalnomexClient.CreateHub(hubName, out Guid? asyncTaskId, out ErrorResultDTO createError, templateId, parentId);
            // A missing hub ID fails as well, even with no error object. In that case the
            // formatted message receives null in place of the error text.
            if (createError != null || hubId == null)
            {
                if (createError != null)
                {
                    LogApiError(createError, $"Failed to create the hub {hubName} in Zalnomex.");
                }
                throw new Exception(string.Format(Resources.ErrorText_HubCreationFailed, createError?.Message));
            }
            DateTime deadline = DateTime.UtcNow.AddSeconds(Classes.Constants.HubCreationTimeout);
            // When Zalnomex returns no async task, the room is taken as ready at once. Status
            // errors are discarded, so any status other than "Completed", including a failed
            // status call, keeps polling until the deadline passes.
            while (asyncTaskId.HasValue && zalnomexClient.GetAsyncTaskStatus(asyncTaskId.Value, out _) != "Completed")
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new Exception(Resources.ErrorText_FailedToFinalizeHub);
                }
                // The one-second pause blocks the calling thread, so the whole save waits for the
                // room.
                System.Threading.Thread.Sleep(1000);
            }
            // The status is set only after the room is complete. An empty status skips this call
            // and keeps whatever status the template gave the room.
            if (!string.IsNullOrEmpty(hubStatus) && !zalnomexClient.UpdateHubStatusInZalnomex(hubId.Value, hubStatus, out ErrorResultDTO statusError))
            {
                LogApiError(statusError, $"Failed to set the status {hubStatus} of the new hub {hubName} ({hubId}).");
                throw new Exception(Resources.ErrorText_FailedToSetHubStatus);
            }
            Logger.Info(string.Format(Resources.LogText_HubCreated, new HubInfo(hubId.Value, hubName)));
            return hubId.Value;
        }

        /// <summary>
        /// Queues the changes of the hub's users and their roles.
        /// </summary>
        private void UpdateHubUserAccess(HubInfo hubInfo, Dictionary<Guid, string> newUsers, Dictionary<Guid, string> removedUsers, Dictionary<Guid, string> newHubDesigners, Dictionary<Guid, string> removedHubDesigners, Dictionary<Guid, string> unchangedHubDesigners,
            Dictionary<Guid, string> newUserManagers, Dictionary<Guid, string> removedUserManagers, Dictionary<Guid, string> unchangedUserManagers, Dictionary<Guid, string> newAdmins, Dictionary<Guid, string> removedAdmins, Dictionary<Guid, string> newOwners, Dictionary<Guid, string> removedOwners)
        {
            // Only the identity keys are queued; the display names are dropped. The directive
            // carries an empty ObjID and the hub's name. The task goes to PermanentVault, not the
            // event's vault, so no call to Zalnomex happens here.
            TaskManager.AddTask(PermanentVault, QueueId, TaskTypeHubUserAccess, new HubUserAccessTaskDirective(hubInfo.Identifier,
                newUsers.Keys.ToList(), removedUsers.Keys.ToList(), newHubDesigners.Keys.ToList(), removedHubDesigners.Keys.ToList(), unchangedHubDesigners.Keys.ToList(),
                newUserManagers.Keys.ToList(), removedUserManagers.Keys.ToList(), unchangedUserManagers.Keys.ToList(), newAdmins.Keys.ToList(), removedAdmins.Keys.ToList(),
                newOwners.Keys.ToList(), removedOwners.Keys.ToList(), new ObjID(), hubInfo.Name));
        }

        /// <summary>
        /// Queues the groups added to and removed from the hub.
        /// </summary>
        private void UpdateHubGroupAccess(HubInfo hubInfo, Dictionary<Guid, string> addedGroups, Dictionary<Guid, string> removedGroups)
        {
            // As with users, only the group IDs are queued, and the work runs when the queue
            // processes the task.
            TaskManager.AddTask(PermanentVault, QueueId, TaskTypeHubGroupAccess, new HubGroupAccessTaskDirective(hubInfo.Identifier, addedGroups.Keys.ToList(), removedGroups.Keys.ToList(), new ObjID(), hubInfo.Name));
        }

        /// <summary>
        /// Applies a hub's user and role changes: invites, admins and owners (owners are admins), the designer and user
        /// manager roles of everyone whose roles changed, then removals. Every failure is logged; together they throw.
        /// </summary>
        private void ApplyHubUserAccess(HubUserAccessTaskDirective directive)
        {
            Guid hubGuid = directive.HubGUID;
            var errors = new List<string>();
            // Each step records its failures and goes on. A failed invite therefore does not stop
            // the admin, role or removal steps.
            ApplyToIdentities(directive.NewUsers, Resources.ErrorTextTask_FailedToAddUsersToHub, errors, id => { zalnomexClient.InviteToHub(hubGuid, id, out ErrorResultDTO error); return error; });
            // Owners reach Zalnomex only through AddHubAdmin. No separate owner call is made, and
            // removed owners lose admin the same way.
            ApplyToIdentities(directive.NewAdmins.Concat(directive.NewHubOwners), Resources.ErrorTextTask_FailedToAddAdminsToHub, errors, id => { zalnomexClient.AddHubAdmin(hubGuid, id, out ErrorResultDTO error); return error; });
            ApplyToIdentities(directive.RemovedAdmins.Concat(directive.RemovedHubOwners), Resources.ErrorTextTask_FailedToRemoveAdminsFromHub, errors, id => { zalnomexClient.RemoveHubAdmin(hubGuid, id, out ErrorResultDTO error); return error; });

            // The unchanged holders are added so that the role list sent for each identity names
            // every role it keeps, not just the new ones.
            var designers = directive.NewHubDesigners.Concat(directive.UnchangedHubDesigners).ToList();
            var userManagers = directive.NewUserManagers.Concat(directive.UnchangedUserManagers).ToList();
            var roleChanges = new DictionaryWithName<Guid, HubUserRoleDTO>();
            // One entry is built per distinct identity. Example: an ID in NewUserManagers and
            // UnchangedHubDesigners is sent with [Designer, UserManager]. An ID found only in
            // RemovedHubDesigners is sent with an empty role list.
            foreach (Guid id in designers.Concat(userManagers).Concat(directive.RemovedHubDesigners).Concat(directive.RemovedUserManagers).Distinct())
            {
                var roles = new List<string>();
                if (designers.Contains(id)) roles.Add("Designer");
                if (userManagers.Contains(id)) roles.Add("UserManager");
                roleChanges.AddOrUpdate(id, new DictionaryWithNameData<HubUserRoleDTO>(new HubUserRoleDTO { id = id, roomRoles = roles }, id.ToString()));
            }
            if (roleChanges.Count > 0)
            {
                var failedRoles = new Dictionary<Guid, string>();
                zalnomexClient.UpdateUserRoles(hubGuid, roleChanges, failedRoles, out ErrorResultDTO rolesError);
                if (rolesError != null)
                {
                    LogApiError(rolesError, $"Failed to set the designer and user manager roles in hub {hubGuid}.");
                }
                // When Zalnomex reports which IDs failed, only those are listed. Otherwise, for
                // example when the whole call failed, every ID in the batch is listed.
                if (rolesError != null || failedRoles.Count > 0)
                {
                    errors.Add(string.Format(Resources.ErrorTextTask_FailedToUpdateHubDesignersUserManagers, string.Join(", ", failedRoles.Count > 0 ? failedRoles.Keys : roleChanges.Keys)));
                }
            }
            // Removals run last, after all grants and role changes have been attempted.
            ApplyToIdentities(directive.RemovedUsers, Resources.ErrorTextTask_FailedToRemoveUsersFromHub, errors, id => RemoveFromHub(hubGuid, id));
            if (errors.Count > 0)
            {
                // All collected messages are joined with spaces into one exception, so the task
                // fails once with every problem listed.
                throw new Exception(string.Join(" ", errors));
            }
        }

        /// <summary>
        /// Applies the groups added to and removed from a hub.
        /// </summary>
        private void ApplyHubGroupAccess(HubGroupAccessTaskDirective directive)
        {
            var errors = new List<string>();
            // Groups are added with the same invite call used for users, and removed through their
            // shares like users are.
            ApplyToIdentities(directive.AddedGroups, Resources.ErrorTextTask_FailedToAddGroupsToHub, errors, id => { zalnomexClient.InviteToHub(directive.HubGUID, id, out ErrorResultDTO error); return error; });
            ApplyToIdentities(directive.RemovedGroups, Resources.ErrorTextTask_FailedToRemoveGroupsFromHub, errors, id => RemoveFromHub(directive.HubGUID, id));
            if (errors.Count > 0)
            {
                throw new Exception(string.Join(" ", errors));
            }
        }

        /// <summary>
        /// Calls Zalnomex for each identity; the identities whose call failed are logged and listed in one error.
        /// </summary>
        private void ApplyToIdentities(IEnumerable<Guid> identities, string failureFormat, List<string> errors, Func<Guid, ErrorResultDTO> call)
        {
            var failed = new List<Guid>();
            // A null list counts as empty, so a directive without that list does nothing for it.
            foreach (Guid id in identities ?? Enumerable.Empty<Guid>())
            {
                ErrorResultDTO error = call(id);
                if (error != null)
                {
                    // Each failure is logged with the format filled with that single ID.
                    LogApiError(error, string.Format(failureFormat, id));
                    failed.Add(id);
                }
            }
            if (failed.Count > 0)
            {
                // After the loop, one combined entry is added for the whole list. Example:
                // failures for IDs a and b add a single message listing "a, b".
                errors.Add(string.Format(failureFormat, string.Join(", ", failed)));
            }
        }

        /// <summary>
        /// Removes every share of the user or group in the hub.
        /// </summary>
        private ErrorResultDTO RemoveFromHub(Guid hubGuid, Guid identityId)
        {
            // If reading the shares fails, that error is returned, and the loop makes no removal
            // call.
            ICollection<ShareDTO> shares = zalnomexClient.GetAllSharesOfUserOrGroup(hubGuid, identityId, out ErrorResultDTO error);
            foreach (ShareDTO share in shares)
            {
                // The first failed removal skips all remaining shares, and its error is returned.
                // With no shares at all the result is null, which counts as success.
                if (error == null)
                {
                    zalnomexClient.RemoveFromHub(share.ShareID, out error);
                }
            }
            return error;
        }

        /// <summary>
        /// Creates in Zalnomex the users and groups that the new hub names but Zalnomex lacks, each through the creation
        /// of its own object, and grants them their roles in the hub.
        /// </summary>
        private void AutomaticHubGroupAndUserCreation(EventHandlerEnvironment env, Dictionary<CreateOrUpdateUserGroupRule, List<Lookup>> hubGroupsToBeCreated, Dictionary<CreateOrUpdateUserRule, List<ObjVerEx>> hubGroupUsersToBeCreated)
        {
            ObjVerEx hubObject = env.ObjVerEx;
            // The hub's Zalnomex ID must already be saved on the event object; .Value throws when
            // it is missing.
            var hubInfo = new HubInfo(GetZalnomexId(hubObject, out _).Value, hubObject.Title);
            var noOne = new Dictionary<Guid, string>();
            var users = new Dictionary<Guid, string>();
            var designers = new Dictionary<Guid, string>();
            var userManagers = new Dictionary<Guid, string>();
            var admins = new Dictionary<Guid, string>();
            foreach (var rule in hubGroupUsersToBeCreated)
            {
                foreach (ObjVerEx userObject in rule.Value.Distinct())
                {
                    // A creation that throws is rethrown with the user's title and stops the whole
                    // method. A null ID skips only this user.
                    Guid? userId = CreateObjectNamedByHub(env, userObject, Resources.ErrorText_CouldNotCreateUserViaInvite, userEnv => CreateNewUser(userEnv, rule.Key));
                    if (userId == null)
                    {
                        continue;
                    }
                    // Holds checks whether the hub object's role property for this rule references
                    // this user object. A rule without that property gives false.
                    bool Holds(MFIdentifier property) => property != null && hubObject.GetLookups(property).Cast<Lookup>().Any(l => l.Item == userObject.ID);
                    users.AddOrUpdate(userId.Value, userObject.Title);
                    if (Holds(rule.Key.HubDesignersProperty)) designers.AddOrUpdate(userId.Value, userObject.Title);
                    if (Holds(rule.Key.UserManagersProperty)) userManagers.AddOrUpdate(userId.Value, userObject.Title);
                    // No owner set is built here, so users created in this method are queued as
                    // admins at most.
                    if (Holds(rule.Key.HubAdminProperty)) admins.AddOrUpdate(userId.Value, userObject.Title);
                }
            }
            if (users.Count > 0)
            {
                // Designers and user managers go with no unchanged entries, so each identity is
                // sent only the roles found in this loop.
                UpdateHubUserAccess(hubInfo, users, noOne, designers, noOne, noOne, userManagers, noOne, noOne, admins, noOne, noOne, noOne);
            }

            var groups = new Dictionary<Guid, string>();
            foreach (var rule in hubGroupsToBeCreated)
            {
                foreach (Lookup groupLookup in rule.Value)
                {
                    ObjVerEx groupObject = groupLookup.ToObjVerEx(env.Vault);
                    // Group lookups are not deduplicated, so a group repeated by the merge in
                    // CreateNewHub runs its creation again for each repeat.
                    Guid? groupId = CreateObjectNamedByHub(env, groupObject, Resources.ErrorText_CouldNotCreateGroupViaInvite, groupEnv => CreateNewGroup(groupEnv, rule.Key));
                    if (groupId != null)
                    {
                        groups.AddOrUpdate(groupId.Value, groupObject.Title);
                    }
                }
            }
            if (groups.Count > 0)
            {
                UpdateHubGroupAccess(hubInfo, groups, noOne);
            }
        }

        /// <summary>
        /// Runs the creation of a user or group object as if it were new, by the creator of the hub; gives its Zalnomex
        /// ID, or null when the creation was refused for want of rights.
        /// </summary>
        private Guid? CreateObjectNamedByHub(EventHandlerEnvironment env, ObjVerEx namedObject, string failureFormat, Action<EventHandlerEnvironment> create)
        {
            try
            {
                // The new environment shares the vault and current user but points at the named
                // object. The rule's creation code therefore runs for that object on behalf of the
                // hub creator.
                create(new EventHandlerEnvironment { Vault = env.Vault, CurrentUserID = env.CurrentUserID, ObjVerEx = namedObject });
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format(failureFormat, namedObject.Title, ex.Message));
            }
            // Version -1 reads the latest version, so the Zalnomex ID written during the creation
            // is found.
            return GetZalnomexId(new ObjVerEx(env.Vault, namedObject.Type, namedObject.ID, -1), out _);
        }

        /// <summary>
        /// The Zalnomex IDs of the room's hub groups; a group without an object gets one of the first group rule that
        /// selects hubs.
        /// </summary>
        private List<Guid> ImportHubGroupsOfHub(Vault vault, ObjVerEx hubObject, Guid hubGuid)
        {
            List<GroupDTO> groupsInZalnomex = zalnomexClient.GetAllGroupsInZalnomex(out ErrorResultDTO groupsError);
            if (groupsError != null)
            {
                LogApiError(groupsError, $"Failed to get the groups of hub {hubGuid} from Zalnomex.");
                throw new Exception(Resources.ErrorText_FailedToGetGroups);
            }
            // The first group rule that has a hub selector is used to create every missing group.
            var groupRule = Configuration.HubGroupConfiguration?.CreateOrUpdateRules?.FirstOrDefault(rule => rule.HubSelectorForHubGroup != null);
            var hubGroupIds = new List<Guid>();
            // Only groups whose RoomId is this hub are used; the full group list is fetched from
            // Zalnomex and filtered here.
            foreach (GroupDTO group in groupsInZalnomex.Where(g => g.RoomId == hubGuid))
            {
                if (GetUserGroupByZalnomexGUID(vault, group.Id.ToString()) == null)
                {
                    // Without a rule the group is skipped entirely. The continue also skips the
                    // Add below, so the group is left out of the returned IDs.
                    if (groupRule == null)
                    {
                        continue;
                    }
                    // The group object is created in the first class of the rule's object type. A
                    // type without any class throws.
                    int groupClass = vault.ClassOperations.GetObjectClassesAdmin(groupRule.OTUserGroup).Cast<ObjectClassAdmin>().FirstOrDefault()?.ID
                        ?? throw new Exception(Resources.ErrorText_CannotGetDefaultClass);
                    var groupProperties = new PropertyValues();
                    // The new object gets its class, its name as changed by GetModifiedGroupName
                    // for this hub, its Zalnomex ID, and a reference back to the hub object.
                    var values = new[]
                    {
                        ((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, MFDataType.MFDatatypeLookup, (object)groupClass),
                        (GetNameProperty(vault, groupClass).ID, MFDataType.MFDatatypeText, GetModifiedGroupName(group.Name, hubGuid)),
                        ((int)Configuration.ZalnomexGlobalSettings.ZalnomexId, MFDataType.MFDatatypeText, group.Id.ToString()),
                        ((int)groupRule.HubSelectorForHubGroup, MFDataType.MFDatatypeLookup, hubObject.ID)
                    };
                    foreach (var (property, dataType, value) in values)
                    {
                        var propertyValue = new PropertyValue { PropertyDef = property };
                        propertyValue.TypedValue.SetValue(dataType, value);
                        groupProperties.SetProperty(propertyValue);
                    }
                    vault.ObjectOperations.CreateNewObjectEx(groupRule.OTUserGroup, groupProperties);
                }
                // Groups that already have a vault object and groups just created both reach the
                // hub group lookup.
                hubGroupIds.Add(group.Id);
            }
            return hubGroupIds;
        }
        #endregion
    }
}

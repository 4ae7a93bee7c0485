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

namespace Zalnomex.VAF
{
    public partial class VaultApplication : MFiles.VAF.Extensions.ConfigurableVaultApplicationBase<Configuration.AppConfiguration>
    {
        #region Event handler-related methods

        private void CreateNewHubImpl(MFiles.VAF.Common.EventHandlerEnvironment env, CreateOrUpdateHubRule matchingRule, MFiles.VAF.Common.ObjVerEx currentObject, MFiles.VAF.Common.ObjVerEx originalObject, Guid? serviceAccountGuid, Guid? currentUserGuid, string currentUserName, UserOrGroupRole hubRoleForCreator, HubStateData newHubData)
        {
            var vault = env.Vault;
            // The hub exists in Zalnomex before any metadata is written. If the try block fails,
            // the hub stays and only the error text reports it.
            HubInfo newHubInfo = new HubInfo(CreateHubInZalnomex(newHubData.HubName, newHubData.HubStatus, newHubData.HubTemplate.Value, newHubData.HubParent), newHubData.HubName);

            try
            {
                currentObject.SetProperty(Configuration.ZalnomexGlobalSettings.ZalnomexId, MFDataType.MFDatatypeText, newHubInfo.Identifier.ToString());
                SetHubUrl(currentObject, newHubInfo.Identifier);

                currentObject.SetProperty(Configuration.HubConfiguration.HubStatusProperty, MFDataType.MFDatatypeLookup, newHubData.HubStatusInt);
                // The name is written only when the property is missing or empty, so a name the
                // user typed is kept.
                if (matchingRule.HubNameProperty != null)
                    if (!currentObject.TryGetProperty(matchingRule.HubNameProperty, out PropertyValue nullVar) || string.IsNullOrEmpty(nullVar.GetValueAsLocalizedText())) currentObject.SetProperty(matchingRule.HubNameProperty, MFDataType.MFDatatypeText, newHubData.HubName);
                // The id, link and status are saved before the template users are read. This keeps
                // the object tied to the hub even if a later step throws.
                SavePropertiesAsCurrentUser(env, currentObject);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format(Resources.ErrorText_FailedToSetNewHubMetadata, ex.Message));
            }

            // Get users from the hub template and their roles
            ICollection<HubUserDTO> templateUsers = zalnomexClient.GetHubUsers(newHubInfo.Identifier, out ErrorResultDTO hubUserError);
            // An API error is only logged here and processing continues with whatever the client
            // returned.
            if (hubUserError != null) LogApiError(hubUserError, $"Failed to get hub users from Zalnomex for the new hub {newHubInfo}" + " when trying to get users and their role from the hub template on hub creation.");
            // ToDictionary throws if the template returns the same user id twice. Only enabled
            // internal and external users are kept. Groups are collected separately below.
            var templateUsersToImport = templateUsers.Where(x => x.Enabled && (x.Kind == "InternalUser" || x.Kind == "ExternalUser")).ToDictionary(x => x.Id, x => x.DisplayName);
            // The && binds tighter than ||, so any template room admin or owner counts as a
            // designer here. The same holds for user managers on the next line.
            var templateHubDesigners = templateUsers.Where(x => x.Enabled && x.RoomRoles.Contains("Designer") || x.RoomAdmin || x.RoomOwner).ToDictionary(x => x.Id, x => x.DisplayName);
            var templateHubUserManagers = templateUsers.Where(x => x.Enabled && x.RoomRoles.Contains("UserManager") || x.RoomAdmin || x.RoomOwner).ToDictionary(x => x.Id, x => x.DisplayName);
            var templateHubAdmins = templateUsers.Where(x => x.Enabled && (x.RoomAdmin || x.RoomOwner)).ToDictionary(x => x.Id, x => x.DisplayName);
            var templateHubOwners = templateUsers.Where(x => x.Enabled && x.RoomOwner).ToDictionary(x => x.Id, x => x.DisplayName);
            var templateHubCompanyGroups = templateUsers.Where(x => x.Enabled && x.Kind == "Group").ToDictionary(x => x.Id, x => x.DisplayName);

            // Users and their roles from the new hub metadata which are not already granted by the hub template
            var allNewUsersToImport = newHubData.NewUsers.Union(newHubData.NewHubDesigners).Union(newHubData.NewUserManagers).Union(newHubData.NewAdmins).Union(newHubData.NewOwners).DistinctBy(x => x.Key).ToDictionary();
            // Except on dictionaries compares whole key/value pairs, so an id only matches when
            // its display name also matches. For example, metadata {A:"Ann", B:"Bob"} minus
            // template {A:"Ann"} leaves {B:"Bob"}. If the template had A as "Ann S.", A would stay
            // in the result.
            var newUsersToImport = allNewUsersToImport.Except(templateUsersToImport).ToDictionary();
            var allNewHubDesigners = newHubData.NewHubDesigners.Union(newHubData.NewAdmins).Union(newHubData.NewOwners).DistinctBy(x => x.Key).ToDictionary();
            // Admins and owners are removed from the designer updates because they get the admin
            // role below instead. Only designers who are neither admin nor owner are granted
            // designer directly.
            var newDesignersToUpdate = allNewHubDesigners.Except(templateHubDesigners).Except(newHubData.NewAdmins).Except(newHubData.NewOwners).ToDictionary();
            var allNewUserManagers = newHubData.NewUserManagers.Union(newHubData.NewAdmins).Union(newHubData.NewOwners).DistinctBy(x => x.Key).ToDictionary();
            // Same rule as for designers: user managers who are also admins or owners are left to
            // the admin grant.
            var newUserManagersToUpdate = allNewUserManagers.Except(templateHubUserManagers).Except(newHubData.NewAdmins).Except(newHubData.NewOwners).ToDictionary();
            // Owners are always also admins, so owners are merged into the admin set before the
            // template admins are subtracted.
            var newAdminsToCreate = newHubData.NewAdmins.Union(newHubData.NewOwners).DistinctBy(x => x.Key).ToDictionary();
            var newAdminsToUpdate = newAdminsToCreate.Except(templateHubAdmins).ToDictionary();
            var newOwnersToUpdate = newHubData.NewOwners.Except(templateHubOwners).ToDictionary();
            var newCompanyGroups = newHubData.NewCompanyGroups.Except(templateHubCompanyGroups).ToDictionary();

            #region Remove users and groups from the service account
            // The service account is never granted through these sets, whatever the template or
            // metadata says.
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
                // The creator is added only where neither the metadata nor the template already
                // grants the role. Designer and user manager are skipped when the creator is also
                // admin or owner, because the admin grant covers them.
                if (!hubRoleForCreator.Equals(UserOrGroupRole.NoHubAccess) && !newUsersToImport.ContainsKey(currentUserGuid.Value) && !templateUsersToImport.ContainsKey(currentUserGuid.Value)) newUsersToImport.AddOrUpdate(currentUserGuid.Value, currentUserName);
                if (hubRoleForCreator.HasFlag(UserOrGroupRole.HubDesigner) && !hubRoleForCreator.HasFlag(UserOrGroupRole.HubAdmin) && !hubRoleForCreator.HasFlag(UserOrGroupRole.HubOwner) && !newDesignersToUpdate.ContainsKey(currentUserGuid.Value) && !templateHubDesigners.ContainsKey(currentUserGuid.Value)) newDesignersToUpdate.AddOrUpdate(currentUserGuid.Value, currentUserName);
                if (hubRoleForCreator.HasFlag(UserOrGroupRole.HubUserManager) && !hubRoleForCreator.HasFlag(UserOrGroupRole.HubAdmin) && !hubRoleForCreator.HasFlag(UserOrGroupRole.HubOwner) && !newUserManagersToUpdate.ContainsKey(currentUserGuid.Value) && !templateHubUserManagers.ContainsKey(currentUserGuid.Value)) newUserManagersToUpdate.AddOrUpdate(currentUserGuid.Value, currentUserName);
                if (hubRoleForCreator.HasFlag(UserOrGroupRole.HubAdmin) && !newAdminsToUpdate.ContainsKey(currentUserGuid.Value) && !templateHubAdmins.ContainsKey(currentUserGuid.Value)) newAdminsToUpdate.AddOrUpdate(currentUserGuid.Value, currentUserName);
                if (hubRoleForCreator.HasFlag(UserOrGroupRole.HubOwner) && !newOwnersToUpdate.ContainsKey(currentUserGuid.Value) && !templateHubOwners.ContainsKey(currentUserGuid.Value)) newOwnersToUpdate.AddOrUpdate(currentUserGuid.Value, currentUserName);
            }
            #endregion

            #region Calculations (role lookup values not yet in the hub metadata)
            // The lookup sets hold only the entries the object's metadata does not yet show: users
            // implied by a higher role, plus users granted by the template.
            var newUsersFromOtherRoles = allNewUsersToImport.Except(newHubData.NewUsers).ToDictionary();
            var templateUsersNotInMetadata = templateUsersToImport.Except(newHubData.NewUsers).ToDictionary();
            var usersForLookup = newUsersFromOtherRoles.Union(templateUsersNotInMetadata).DistinctBy(e => e.Key).ToDictionary();

            var newDesignersFromOtherRoles = allNewHubDesigners.Except(newHubData.NewHubDesigners).ToDictionary();
            var templateDesignersNotInMetadata = templateHubDesigners.Except(newHubData.NewHubDesigners).ToDictionary();
            var designersForLookup = newDesignersFromOtherRoles.Union(templateDesignersNotInMetadata).DistinctBy(e => e.Key).ToDictionary();
            // Template admins are shown as designers and user managers in the lookups, even though
            // they are not granted those roles separately.
            designersForLookup = designersForLookup.Union(templateHubAdmins).DistinctBy(e => e.Key).ToDictionary();

            var newUserManagersFromOtherRoles = allNewUserManagers.Except(newHubData.NewUserManagers).ToDictionary();
            var templateUserManagersNotInMetadata = templateHubUserManagers.Except(newHubData.NewUserManagers).ToDictionary();
            var userManagersForLookup = newUserManagersFromOtherRoles.Union(templateUserManagersNotInMetadata).DistinctBy(e => e.Key).ToDictionary();
            userManagersForLookup = userManagersForLookup.Union(templateHubAdmins).DistinctBy(e => e.Key).ToDictionary();

            var newAdminsFromOtherRoles = newAdminsToCreate.Except(newHubData.NewAdmins).ToDictionary();
            var templateAdminsNotInMetadata = templateHubAdmins.Except(newHubData.NewAdmins).ToDictionary();
            var adminsForLookup = newAdminsFromOtherRoles.Union(templateAdminsNotInMetadata).DistinctBy(e => e.Key).ToDictionary();

            // Template owners can only be added to the lookup; no new owners come from other
            // roles.
            var ownersForLookup = templateHubOwners.Except(newHubData.NewOwners).ToDictionary();
            var companyGroupsForLookup = templateHubCompanyGroups.Except(newHubData.NewCompanyGroups).ToDictionary();

            if (currentUserGuid.HasValue)
            {
                // Unlike the grant sets, the creator is checked against the metadata lists here,
                // and admin or owner does not suppress the designer or manager lookup entries.
                if (!hubRoleForCreator.Equals(UserOrGroupRole.NoHubAccess) && !newHubData.NewUsers.ContainsKey(currentUserGuid.Value) && !templateUsersToImport.ContainsKey(currentUserGuid.Value)) usersForLookup.AddOrUpdate(currentUserGuid.Value, currentUserName);
                if (hubRoleForCreator.HasFlag(UserOrGroupRole.HubDesigner) && !newHubData.NewHubDesigners.ContainsKey(currentUserGuid.Value) && !templateHubDesigners.ContainsKey(currentUserGuid.Value)) designersForLookup.AddOrUpdate(currentUserGuid.Value, currentUserName);
                if (hubRoleForCreator.HasFlag(UserOrGroupRole.HubUserManager) && !newHubData.NewUserManagers.ContainsKey(currentUserGuid.Value) && !templateHubUserManagers.ContainsKey(currentUserGuid.Value)) userManagersForLookup.AddOrUpdate(currentUserGuid.Value, currentUserName);
                if (hubRoleForCreator.HasFlag(UserOrGroupRole.HubAdmin) && !newHubData.NewAdmins.ContainsKey(currentUserGuid.Value) && !templateHubAdmins.ContainsKey(currentUserGuid.Value)) adminsForLookup.AddOrUpdate(currentUserGuid.Value, currentUserName);
                if (hubRoleForCreator.HasFlag(UserOrGroupRole.HubOwner) && !newHubData.NewOwners.ContainsKey(currentUserGuid.Value) && !templateHubOwners.ContainsKey(currentUserGuid.Value)) ownersForLookup.AddOrUpdate(currentUserGuid.Value, currentUserName);
            }
            #endregion

            // The logo update runs as a queued task and only when logo bytes are present.
            if (newHubData.HubLogo != null && newHubData.HubLogo.Length > 0)
            {
                TaskManager.AddTask(vault, QueueId, TaskTypeUpdateGeneralHub, new UpdateGeneralHubTaskDirective(newHubInfo.Identifier, newHubData, currentObject.ObjID));
            }

            #region Import users, designers, user managers, admins, and owners in Zalnomex
            // The access update is called only when at least one set has something to grant. The
            // empty dictionaries stand for the removal lists, so nothing is revoked on creation.
            if (newUsersToImport.Count > 0 || newDesignersToUpdate.Count > 0 || newUserManagersToUpdate.Count > 0 || newAdminsToUpdate.Count > 0 || newOwnersToUpdate.Count > 0)
            {
                var noUsers = new Dictionary<Guid, string>();

                // Template admins are taken out of the template designers and managers passed on,
                // so they are not also granted those lesser roles.
                templateHubDesigners = templateHubDesigners.Except(templateHubAdmins).ToDictionary();
                templateHubUserManagers = templateHubUserManagers.Except(templateHubAdmins).ToDictionary();

                UpdateHubUserAccess(newHubInfo, newUsersToImport, noUsers, newDesignersToUpdate, noUsers, templateHubDesigners, newUserManagersToUpdate, noUsers, templateHubUserManagers, newAdminsToUpdate, noUsers, newOwnersToUpdate, noUsers);
            }
            #endregion

            #region Update Hub Groups and Organizational Company groups
            // Company groups already granted by the template with the same name are not granted
            // again.
            if (newCompanyGroups.Count() > 0)
            {
                var hubGroupsIncluded = new Dictionary<Guid, string>();

                UpdateHubGroupAccess(newHubInfo, newCompanyGroups, hubGroupsIncluded);
            }
            #endregion

            #region Create Hub Groups and Company Group if they do not exists
            // Hub groups and group users marked for creation are created after the user grants.
            if (newHubData._HubGroupsToBeCreated.Count > 0 || newHubData._HubGroupUsersToBeCreated.Count > 0)
            {
                AutomaticHubGroupAndUserCreation(env, newHubData._HubGroupsToBeCreated, newHubData._HubGroupUsersToBeCreated);
            }
            #endregion

            #region Adding users, groups to MFiles group lookups
            // Passing true to each role lookup call is the same for every role.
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
        #endregion
    }
}

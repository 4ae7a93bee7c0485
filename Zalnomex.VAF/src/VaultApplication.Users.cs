/*
 * Keeps M-Files user objects and Zalnomex accounts in step: it creates an account from a user
 * object, sends later edits, maintains the language value list and turns activity status into
 * lookup items and account flags and back. CreateNewUser validates the object and checks every
 * needed right before building a UserStateData for CreateNewUserImpl. CreateNewUserImpl calls the
 * client, writes the new id and missing defaults back to the object, and then links groups in both
 * directions. UpdateUser compares the object with its previous version, so only changed parts
 * reach UpdateUserImpl, which sends them in a fixed order. Locales and value list items are
 * matched by name through the language list that UpdateLanguages stores with StorageManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Extensions;
using MFilesAPI;
using Zalnomex.API.Client;
using Zalnomex.API.Client.DTO;
using Zalnomex.VAF.Configuration;
using Zalnomex.VAF.Properties;
using Zalnomex.VAF.Utility;

namespace Zalnomex.VAF
{
    public partial class VaultApplication
      : MFiles.VAF.Extensions.ConfigurableVaultApplicationBase<AppConfiguration>
    {
        /// <summary>
        /// Every check that can refuse runs before any call creates an account: required names and
        /// email, the enabled state, a conflicting internal flag, and the rights to create the user
        /// and change each of its groups. A refused or failing create-right check does not throw;
        /// it adds a creation failure comment and returns.
        /// </summary>
        public void CreateNewUser(EventHandlerEnvironment env, CreateOrUpdateUserRule matchingRule)
        {
            this.Logger.Info($"CreateNewUser triggered.");

            var hubUserConfiguration = this.Configuration.HubUserConfiguration;

            var objVer = env.ObjVerEx;

            var newUserData = new UserStateData();

            PropertyValue emailProp = null;
            // Each required field fails in three ways, all with the same error: the property is
            // not configured, it is absent from the object, or its text is blank.
            if (hubUserConfiguration.EmailAddressProperty == null ||
                !objVer.TryGetProperty(hubUserConfiguration.EmailAddressProperty, out emailProp) ||
                string.IsNullOrWhiteSpace(emailProp.GetValueAsUnlocalizedText()))
            {
                throw new Exception(Resources.ErrorText_NoEmailFoundForUserCreation);
            }

            var email = emailProp.GetValueAsUnlocalizedText();

            PropertyValue firstNameProp = null;
            if (hubUserConfiguration.FirstNameProperty == null ||
                !objVer.TryGetProperty(hubUserConfiguration.FirstNameProperty, out firstNameProp) ||
                string.IsNullOrWhiteSpace(firstNameProp.GetValueAsUnlocalizedText()))
            {
                throw new Exception(Resources.ErrorText_NoFirstNameFoundForUserCreation);
            }

            var firstName = firstNameProp.GetValueAsUnlocalizedText();

            PropertyValue lastNameProp = null;
            if (hubUserConfiguration.LastNameProperty == null ||
                !objVer.TryGetProperty(hubUserConfiguration.LastNameProperty, out lastNameProp) ||
                string.IsNullOrWhiteSpace(lastNameProp.GetValueAsUnlocalizedText()))
            {
                throw new Exception(Resources.ErrorText_NoLastNameFoundForUserCreation);
            }

            var lastName = lastNameProp.GetValueAsUnlocalizedText();

            string phone = null;
            // Phone is optional and stays null when it is not configured or not present on the
            // object.
            if (hubUserConfiguration.PhoneProperty != null &&
                objVer.TryGetProperty(hubUserConfiguration.PhoneProperty, out var phoneProp))
            {
                phone = phoneProp.GetValueAsUnlocalizedText();
            }

            string languageLocale = null;
            // The locale is only looked up when a language is selected, because
            // GetSelectedLanguageLocale indexes the first lookup and throws if the name is not a
            // stored Zalnomex language.
            if (hubUserConfiguration.ProfileLanguage != null &&
                objVer.HasValue(hubUserConfiguration.ProfileLanguage))
            {
                languageLocale = GetSelectedLanguageLocale(objVer);
            }

            PropertyValue userEnabledProp = null;
            // An empty enabled value counts as unset and is allowed. The else branch also runs
            // when the flag is true, so an activity status of disabled still refuses creation even
            // with the flag set to true.
            if (matchingRule.UserEnabledProperty != null &&
                objVer.TryGetProperty(matchingRule.UserEnabledProperty, out userEnabledProp) &&
                userEnabledProp.GetValueAsLocalizedText() != string.Empty &&
                !userEnabledProp.GetValue<bool>())
            {
                throw new Exception(Resources.ErrorText_CannotCreateUsersInDisabledState);
            }
            else if (GetUserActivityStatusFromLookup(objVer) == ZalnomexActivityStatus.Disabled)
            {
                throw new Exception(Resources.ErrorText_CannotCreateUsersInDisabledState);
            }

            // The rule's condition alone decides whether the new account is internal; the
            // arguments true and -100 are passed as they stand.
            bool internalUser = matchingRule.ConditionForInternalUser.IsMatch(objVer, true, -100);

            // A set internal-status value that disagrees with the rule's result throws and names
            // the property. An empty value is no conflict and is filled in after creation.
            if (base.Configuration.HubUserConfiguration.InternalStatus != null &&
                objVer.TryGetProperty(base.Configuration.HubUserConfiguration.InternalStatus, out var isInternalUserInMFiles) &&
                !string.IsNullOrEmpty(isInternalUserInMFiles.GetValueAsLocalizedText()) &&
                isInternalUserInMFiles.GetValue<bool>() != internalUser)
            {
                var nameWithId = GetPropertyName(env.Vault, base.Configuration.HubUserConfiguration.InternalStatus);
                throw new Exception(string.Format(Resources.ErrorText_ConflictingTypesInMFiles, nameWithId));
            }

            var hasRights = false;
            var errorMsg = string.Empty;
            string missingRole = null;
            // An exception from the rights check is kept as a message, so an error and a plain
            // refusal both end in the failure comment below instead of a thrown exception.
            try
            {
                if (CurrentUserHasRights(env, ZalnomexOperationType.CreateUser, out missingRole, null, -1, internalUser, false, UserOrGroupRole.NoHubAccess))
                {
                    hasRights = true;
                }
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;

            }

            if (!hasRights)
            {
                // Returning here skips everything below, so no account is created and no group is
                // touched.
                AddZalnomexCreationFailureComment(env, ZalnomexObjectType.User, isGroupHubSpecific: false, errorMsg, details: missingRole);
                return;
            }

            // Each entry is keyed by group Guid. As used here, a Data value is the group's hub
            // Guid, and an empty Data means a company group.
            var groupNamesUpdateMetadataObject = GetGroupsForUserInObjectVersion(env, objVer);

            var newZalnomexGroupsByGuid = groupNamesUpdateMetadataObject.ToDictionary(e => e.Key, e => e.Value.Name);

            var companyGroupIds = groupNamesUpdateMetadataObject
              .Where(x => !x.Value.Data.HasValue)
              .Select(x => x.Key).ToList();

            // Example: groups A and B in hub H1 and group C without a hub give companyGroupIds [C]
            // and hubGroupIdsByHub {H1: [A, B]}.
            var hubGroupIdsByHub = groupNamesUpdateMetadataObject
              .Where(x => x.Value.Data.HasValue)
              .GroupBy(x => x.Value.Data)
              .ToDictionary(g => g.Key.Value, g => g.Select(kvp => kvp.Key).ToList());

            // Entries with no value are checked against the company-group right. Entries with a
            // value are treated as hub Guids and checked with the HubOrGroupUser role.
            var uncreatedMFilesGroupsToUpdate = GetUncreatedUserGroupLookupsOnUserObject(env, objVer, GroupPropertyToUse.GroupForUser);

            var uncreatedMFilesGroupsToCreate = uncreatedMFilesGroupsToUpdate
              .Where(x => !x.Value.HasValue)
              .Select(x => x.Key).ToList();
            var mappedMFilesGroupsToUpdate = uncreatedMFilesGroupsToUpdate
              .Where(x => x.Value.HasValue)
              .Select(x => x.Value.Value).ToList();

            // A single rights check covers all company groups and uncreated groups, not one check
            // per group.
            if (companyGroupIds.Count > 0 || uncreatedMFilesGroupsToCreate.Count > 0)
            {
                if (!CurrentUserHasRights(env, ZalnomexOperationType.ModifyUserCompanyGroups, out var missingGroupRole, null, -1, false, false, UserOrGroupRole.NoHubAccess))
                {
                    throw new Exception(Resources.ErrorText_NoRightsToModifyUserGroups + (string.IsNullOrWhiteSpace(missingGroupRole) ? "" : $" ({missingGroupRole})"));
                }
            }

            // Hub status is fetched once per hub, but the role is looked up per group because each
            // group may carry a different role in the hub.
            foreach (var item in hubGroupIdsByHub)
            {
                var hubGuid = item.Key;
                var hubStatus = GetHubStatusFromZalnomex(hubGuid);
                foreach (var groupGuid in item.Value)
                {
                    var roleInHub = GetRoleInHub(hubGuid, groupGuid, null);
                    if (!CurrentUserHasRights(env, ZalnomexOperationType.ModifyUserHubGroups, out var missingGroupRole, hubGuid, hubStatus, false, false, roleInHub))
                    {
                        throw new Exception(string.Format(Resources.ErrorText_NoRightsToModifyUsersInHubGroup, hubGuid) + (string.IsNullOrWhiteSpace(missingGroupRole) ? "" : $" ({missingGroupRole})"));
                    }
                }
            }

            foreach (var hubGuid in mappedMFilesGroupsToUpdate)
            {
                var hubStatus = GetHubStatusFromZalnomex(hubGuid);
                if (!CurrentUserHasRights(env, ZalnomexOperationType.ModifyUserHubGroups, out var missingGroupRole, hubGuid, hubStatus, false, false, UserOrGroupRole.HubOrGroupUser))
                {
                    throw new Exception(string.Format(Resources.ErrorText_NoRightsToModifyUsersInHubGroup, hubGuid) + (string.IsNullOrWhiteSpace(missingGroupRole) ? "" : $" ({missingGroupRole})"));
                }
            }
            // This runs after all rights checks and before the account is created, so anything it
            // rejects leaves Zalnomex untouched.
            CheckAddedGroups(newZalnomexGroupsByGuid);

            newUserData.Email = email;
            newUserData.FirstName = firstName;
            newUserData.LastName = lastName;
            newUserData.Phone = phone;
            newUserData.LanguageLocale = languageLocale;
            // A new account is always requested as enabled, because creation in a disabled state
            // was refused above.
            newUserData.EnableInZalnomex = UserEnabledStatus.Enabled;
            newUserData.SetInternalInMFiles = internalUser;
            newUserData.NewGroupsToZalnomex = newZalnomexGroupsByGuid;
            newUserData.NewGroupsToMFiles = new Dictionary<Guid, string>();

            CreateNewUserImpl(env, objVer, newUserData, matchingRule);
        }

        /// <summary>
        /// Creates the account, writes its id and any missing defaults to the object, saves once,
        /// then adds the user to the selected groups and to groups that already reference the user.
        /// Each step needs the id from the first, so a failure after creation leaves the account
        /// existing in Zalnomex.
        /// </summary>
        private void CreateNewUserImpl(EventHandlerEnvironment env, ObjVerEx currentObject, UserStateData newUserData, CreateOrUpdateUserRule matchingRule)
        {
            var hubUserConfiguration = this.Configuration.HubUserConfiguration;

            var zalnomexId = zalnomexClient.CreateZalnomexUser(newUserData.SetInternalInMFiles, newUserData.Email, newUserData.FirstName,
              newUserData.LastName, newUserData.Phone, newUserData.LanguageLocale, out var error);
            // An empty Guid counts as failure even without an error object. When the error has no
            // message, a generic creation error is thrown instead.
            if (error != null || zalnomexId == Guid.Empty)
            {
                LogApiError(error, "Failed to create a user in Zalnomex");
                if (string.IsNullOrWhiteSpace(error?.Message))
                {
                    throw new Exception(Resources.ErrorText_FailedToCreateUser);
                }
                throw new Exception(error?.Message);
            }

            // The id is written before any group call, so the object carries it even if a later
            // group step throws.
            currentObject.SetProperty(base.Configuration.ZalnomexGlobalSettings.ZalnomexId, MFDataType.MFDatatypeText, zalnomexId.ToString());

            // The account is read back so the language and activity status come from what Zalnomex
            // actually holds.
            var userDTO = zalnomexClient.GetUserInZalnomex(zalnomexId, out var errorUser);
            if (errorUser != null)
            {
                LogApiError(errorUser, $"Failed to get user data for the newly created user {zalnomexId}.");
                throw new Exception(Resources.ErrorText_FailedToGetUser);
            }

            var profileLanguageProp = hubUserConfiguration.ProfileLanguage;
            // The language is filled only when the property is present but empty, so a language
            // chosen by the user is never overwritten.
            if (profileLanguageProp != null && currentObject.TryGetProperty(profileLanguageProp, out var currentValue) &&
                !currentObject.HasValue(profileLanguageProp))
            {
                var lookupValue = GetUpdatedLanguageProperty(env.Vault, userDTO.Locale, false);
                currentObject.SetProperty(lookupValue);
            }

            var internalStatusProp = hubUserConfiguration.InternalStatus;
            // The internal flag is written only when empty, using the value the rule decided.
            if (internalStatusProp != null && currentObject.TryGetProperty(internalStatusProp, out var internalUserInMFiles) &&
                string.IsNullOrEmpty(internalUserInMFiles.GetValueAsLocalizedText()))
            {
                currentObject.SetProperty(internalStatusProp.ID, MFDataType.MFDatatypeBoolean, newUserData.SetInternalInMFiles);
            }

            // An empty enabled flag is set to true to match the enabled account just requested.
            if (matchingRule.UserEnabledProperty != null &&
                currentObject.TryGetProperty(matchingRule.UserEnabledProperty, out var existingEnabledState) &&
                string.IsNullOrEmpty(existingEnabledState.GetValueAsLocalizedText()))
            {
                currentObject.SetProperty(matchingRule.UserEnabledProperty, MFDataType.MFDatatypeBoolean, true);
            }

            // Example: a fresh account that is enabled but not yet activated reads as Waiting. If
            // the lookup shows another status, it is switched to the waiting item.
            if (hubUserConfiguration.ActivityStatus != null && hubUserConfiguration.UserStatusConfiguration != null &&
                currentObject.TryGetProperty(hubUserConfiguration.ActivityStatus, out currentValue))
            {
                var currentInMFiles = GetUserActivityStatusFromLookup(currentObject);
                var currentInZalnomex = GetUserActivityStatusInZalnomex(userDTO);
                if (!currentInMFiles.Equals(currentInZalnomex))
                {
                    SetActivityLookupProperty(env.Vault, currentObject, currentInZalnomex);
                }
            }

            // All property writes above are saved together in one call.
            SavePropertiesAsCurrentUser(env, currentObject);

            if (newUserData.NewGroupsToZalnomex.Count > 0)
            {
                var failed = new Dictionary<Guid, string>();
                var added = new Dictionary<Guid, string>();

                if (newUserData.NewGroupsToZalnomex.Count > 0)
                {
                    AddOrRemoveGroupsOfUser(currentObject, zalnomexId, newUserData.NewGroupsToZalnomex, "Add", ref failed, ref added);
                }

                // Any failed group throws, listing each as "name (Guid)".
                if (failed.Count > 0)
                {
                    throw new Exception(GetErrorMessageFormatWithList(Resources.ErrorText_UserAdditionToGroupFailed,
                      failed.Select(kv => $"{kv.Value} ({kv.Key})")));
                }
            }

            // This is the reverse direction: group objects whose metadata point at this user and
            // that already exist in Zalnomex.
            var mfilesGroupsAndHubGroupsToUpdate = GetGroupsReferencingUserObject(currentObject, matchingRule, ZalnomexObjectReferenceSelection.OnlyCreated);

            List<Guid> updatedHubGroups = new List<Guid>();
            foreach (var kvp in mfilesGroupsAndHubGroupsToUpdate)
            {
                foreach (var groupObject in kvp.Value)
                {
                    // A group whose id cannot be read is skipped without logging.
                    var groupId = GetZalnomexId(groupObject, out var failure);
                    // Groups already sent through NewGroupsToZalnomex are skipped so the user is
                    // not added to the same group twice.
                    if (failure == ZalnomexIdFailure.NoFailure && !newUserData.NewGroupsToZalnomex.ContainsKey(groupId.Value))
                    {
                        zalnomexClient.AddUserToGroup(groupId.Value, zalnomexId, out var addError);
                        if (addError != null)
                        {
                            // A failure here is only logged, and the group is left out of the user's lookups. The
                            // rest of the groups are still processed.
                            LogApiError(addError, $"Tried to add new user {zalnomexId} to group {groupId.Value}" +
                              $" since the group has this user object in its metadata in M-Files, but adding the user failed in M-Files Zalnomex.");
                        }
                        else
                            updatedHubGroups.Add(groupId.Value);
                    }
                }
            }

            // Only groups added successfully go into the user's group lookup, and a second save
            // happens only when that lookup changed.
            if (AddGroupsToLookups(env, currentObject, GroupPropertyToUse.GroupForUser, updatedHubGroups))
            {
                SavePropertiesAsCurrentUser(env, currentObject);
            }

            // The groups sent through NewGroupsToZalnomex are also written to the lookups, limited
            // to the target object by the flag.
            AddUserToGroupsLookups(env, currentObject, newUserData.NewGroupsToZalnomex.Keys, addToTargetObjectOnly: true);

            var userType = newUserData.SetInternalInMFiles ? "internal" : "external";
            this.Logger.Info($"Created a new {userType} user ({zalnomexId}) with email {newUserData.Email}.");
        }
    

        /// <summary>
        /// Sends to Zalnomex what the checked-in changes of a user object changed: account data, language, enabled state
        /// or activity status, and the groups selected on the user. Each kind of change needs its right; a refusal or a
        /// failed call throws, which cancels the check-in.
        /// </summary>
        public void UpdateUser(EventHandlerEnvironment env, CreateOrUpdateUserRule matchingRule, Guid zalnomexId)
        {
            var hubUserConfiguration = this.Configuration.HubUserConfiguration;
            var currentObject = env.ObjVerEx;
            var changes = new ObjVerChanges(currentObject);
            // ChangedText returns null for an unchanged or unconfigured property, so a null field
            // in UserStateData means leave as is. Example: only the phone changed gives Phone text
            // and null for email, first name and last name.
            bool Changed(MFIdentifier property) => property != null && changes.HasChanged(property);
            string ChangedText(MFIdentifier property) => Changed(property) ? currentObject.GetPropertyText(property) : null;
            var updatedUserData = new UserStateData
            {
                Email = ChangedText(hubUserConfiguration.EmailAddressProperty),
                FirstName = ChangedText(hubUserConfiguration.FirstNameProperty),
                LastName = ChangedText(hubUserConfiguration.LastNameProperty),
                Phone = ChangedText(hubUserConfiguration.PhoneProperty)
            };
            string noRightsRole;
            // The ?? chain is non-null as soon as any of the four fields changed, so one
            // ModifyAccountData check covers them all.
            if ((updatedUserData.Email ?? updatedUserData.FirstName ?? updatedUserData.LastName ?? updatedUserData.Phone) != null &&
                !CurrentUserHasRights(env, ZalnomexOperationType.ModifyAccountData, out noRightsRole))
            {
                throw new Exception(Resources.ErrorText_NoRightsToModifyUserAccountData + (string.IsNullOrWhiteSpace(noRightsRole) ? "" : $" ({noRightsRole})"));
            }

            // A language that was cleared is not sent; only a change to a selected language is.
            if (Changed(hubUserConfiguration.ProfileLanguage) && currentObject.HasValue(hubUserConfiguration.ProfileLanguage))
            {
                if (!CurrentUserHasRights(env, ZalnomexOperationType.ModifyUserLanguage, out noRightsRole))
                {
                    throw new Exception(Resources.ErrorText_NoRightsToChangeUserLanguage + (string.IsNullOrWhiteSpace(noRightsRole) ? "" : $" ({noRightsRole})"));
                }
                updatedUserData.LanguageLocale = GetSelectedLanguageLocale(currentObject);
            }

            // The enabled flag of the rule decides when it changed; otherwise a change of the activity status to enabled
            // or disabled does.
            if (Changed(matchingRule.UserEnabledProperty) && currentObject.HasValue(matchingRule.UserEnabledProperty))
            {
                updatedUserData.EnableInZalnomex = currentObject.GetProperty(matchingRule.UserEnabledProperty).GetValue<bool>() ? UserEnabledStatus.Enabled : UserEnabledStatus.Disabled;
            }
            else if (hubUserConfiguration.UserStatusConfiguration != null && Changed(hubUserConfiguration.ActivityStatus))
            {
                var activityStatus = GetUserActivityStatusFromLookup(currentObject);
                // Waiting and NotDefined map to NoChange, so only moving to enabled or disabled is
                // sent to Zalnomex.
                updatedUserData.EnableInZalnomex = activityStatus == ZalnomexActivityStatus.Enabled ? UserEnabledStatus.Enabled :
                    activityStatus == ZalnomexActivityStatus.Disabled ? UserEnabledStatus.Disabled : UserEnabledStatus.NoChange;
            }
            if (updatedUserData.EnableInZalnomex != UserEnabledStatus.NoChange && !CurrentUserHasRights(env, ZalnomexOperationType.ChangeUserStatus, out noRightsRole))
            {
                throw new Exception(Resources.ErrorText_NoRightsToChangeUserStatus + (string.IsNullOrWhiteSpace(noRightsRole) ? "" : $" ({noRightsRole})"));
            }

            // Groups are compared with the previous version; a company group needs the right for company groups, a hub
            // group the right in its hub for the group's role there.
            var newGroups = GetGroupsForUserInObjectVersion(env, currentObject);
            var oldGroups = GetGroupsForUserInObjectVersion(env, changes.OldVersion);
            // This is the symmetric difference of the group keys. Example: old {A, B} and new {B,
            // C} give changed groups A and C, where A is removed and C is added.
            var changedGroups = newGroups.Where(g => !oldGroups.ContainsKey(g.Key)).Concat(oldGroups.Where(g => !newGroups.ContainsKey(g.Key))).ToList();
            foreach (var group in changedGroups)
            {
                // A hub group is checked in its own hub, with that hub's status and the group's
                // role in it; a company group needs only the company-group right.
                bool allowed = group.Value.Data.HasValue
                    ? CurrentUserHasRights(env, ZalnomexOperationType.ModifyUserHubGroups, out noRightsRole, group.Value.Data.Value, GetHubStatusFromZalnomex(group.Value.Data.Value), false, false, GetRoleInHub(group.Value.Data.Value, group.Key, null))
                    : CurrentUserHasRights(env, ZalnomexOperationType.ModifyUserCompanyGroups, out noRightsRole);
                if (!allowed)
                {
                    throw new Exception(Resources.ErrorText_NoRightsToModifyUserGroups + (string.IsNullOrWhiteSpace(noRightsRole) ? "" : $" ({noRightsRole})"));
                }
            }
            // These two dictionaries are the same split as changedGroups, separated into additions
            // and removals; both are empty when the groups did not change.
            updatedUserData.NewGroupsToZalnomex = newGroups.Where(g => !oldGroups.ContainsKey(g.Key)).ToDictionary(g => g.Key, g => g.Value.Name);
            updatedUserData.RemovedGroupsToZalnomex = oldGroups.Where(g => !newGroups.ContainsKey(g.Key)).ToDictionary(g => g.Key, g => g.Value.Name);

            UpdateUserImpl(currentObject, zalnomexId, updatedUserData);
        }

        /// <summary>
        /// Applies the changes in a fixed order: account data, language, enabled state, group
        /// additions, then group removals. Each step throws on failure, and the steps before it
        /// stay applied in Zalnomex.
        /// </summary>
        private void UpdateUserImpl(ObjVerEx currentObject, Guid zalnomexId, UserStateData updatedUserData)
        {
            ErrorResultDTO error;
            // The same ?? test as in UpdateUser: the call is made only when some account field is
            // non-null.
            if ((updatedUserData.Email ?? updatedUserData.FirstName ?? updatedUserData.LastName ?? updatedUserData.Phone) != null &&
                !zalnomexClient.UpdateZalnomexUserAccountData(zalnomexId, updatedUserData.Email, updatedUserData.FirstName, updatedUserData.LastName, updatedUserData.Phone, out error))
            {
                LogApiError(error, $"Failed to change the account data of user {zalnomexId}.");
                throw new Exception(Resources.ErrorText_FailedToChangeUserAccountData);
            }
            if (updatedUserData.LanguageLocale != null && !zalnomexClient.UpdateUserLanguage(zalnomexId, updatedUserData.LanguageLocale, out error))
            {
                LogApiError(error, $"Failed to change the language of user {zalnomexId}.");
                throw new Exception(Resources.ErrorText_FailedToChangeUserLanguage);
            }
            if (updatedUserData.EnableInZalnomex != UserEnabledStatus.NoChange)
            {
                // The enabled-status call takes the account DTO, so the account is fetched first.
                // A null result counts as failure, and the error from the read is the one logged.
                var userInZalnomex = zalnomexClient.GetUserInZalnomex(zalnomexId, out error);
                if (userInZalnomex == null || !zalnomexClient.UpdateUserEnabledStatus(userInZalnomex, updatedUserData.EnableInZalnomex == UserEnabledStatus.Enabled, out error))
                {
                    LogApiError(error, $"Failed to change the enabled status of user {zalnomexId}.");
                    throw new Exception(Resources.ErrorText_FailedToChangeUserEnabledStatus);
                }
            }
            // failed and done are shared by both calls. After the add step, failed is empty or the
            // method has already thrown, so a non-empty failed after removal lists only removals.
            var failed = new Dictionary<Guid, string>();
            var done = new Dictionary<Guid, string>();
            AddOrRemoveGroupsOfUser(currentObject, zalnomexId, updatedUserData.NewGroupsToZalnomex, "Add", ref failed, ref done);
            if (failed.Count > 0)
            {
                throw new Exception(GetErrorMessageFormatWithList(Resources.ErrorText_UserAdditionToGroupFailed, failed.Select(kv => $"{kv.Value} ({kv.Key})")));
            }
            AddOrRemoveGroupsOfUser(currentObject, zalnomexId, updatedUserData.RemovedGroupsToZalnomex, "Remove", ref failed, ref done);
            if (failed.Count > 0)
            {
                throw new Exception(GetErrorMessageFormatWithList(Resources.ErrorText_UserRemovalFromGroupFailed, failed.Select(kv => $"{kv.Value} ({kv.Key})")));
            }
            this.Logger.Info($"Updated user {zalnomexId} in Zalnomex.");
        }

        /// <summary>
        /// Fills the Zalnomex language value list with an item for each language of Zalnomex, and keeps the languages in
        /// the vault's storage for the mapping between items and locales.
        /// </summary>
        public void UpdateLanguages(Vault vault)
        {
            var languages = zalnomexClient.GetLanguages(out ErrorResultDTO languagesError);
            if (languagesError != null)
            {
                LogApiError(languagesError, "Failed to get the languages of Zalnomex.");
                throw new Exception(Resources.ErrorTextTask_FailedToGetLanguageList);
            }
            // A result of -1 means no value list carries the alias.
            int languageList = vault.GetMetadataStructureItemIDByAlias(MFMetadataStructureItem.MFMetadataStructureItemValueList, Classes.MetadataStructure.Aliases.VLMFilesZalnomexLanguage);
            if (languageList == -1)
            {
                throw new Exception(Resources.ErrorTextTask_NotValueList);
            }
            // Only names missing from the list are added. Existing items are never renamed or
            // removed, and matching is exact by name.
            var itemNames = vault.ValueListItemOperations.GetValueListItems(languageList).Cast<ValueListItem>().Select(item => item.Name).ToList();
            foreach (LanguageDTO language in languages.Where(l => !itemNames.Contains(l.Name)))
            {
                vault.ValueListItemOperations.AddValueListItem(languageList, new ValueListItem { Name = language.Name });
            }
            // The stored list is replaced whole on each run, and it is this list that maps item
            // names to locale codes.
            new StorageManager(vault).Languages = languages;
        }

        /// <summary>
        /// The Zalnomex locale of the language selected on the user: the language of the stored Zalnomex languages with
        /// the name of the selected item.
        /// </summary>
        public string GetSelectedLanguageLocale(ObjVerEx userObject)
        {
            var languageLookups = userObject.GetLookups(this.Configuration.HubUserConfiguration.ProfileLanguage).Cast<Lookup>().ToList();
            // Callers reach this only when the property has a value, so index 0 exists. Two or
            // more selected languages throw.
            if (languageLookups.Count > 1)
            {
                throw new Exception(Resources.ErrorText_OnlyOneLanguage);
            }
            var valueList = userObject.Vault.PropertyDefOperations.GetPropertyDef(this.Configuration.HubUserConfiguration.ProfileLanguage).ValueList;
            var languageName = userObject.Vault.ValueListItemOperations.GetValueListItemByID(valueList, languageLookups[0].Item).Name;
            // Example: a selected item named like a stored language returns that language's Code.
            // No stored list, or no language with that name, throws.
            return new StorageManager(userObject.Vault).Languages?.FirstOrDefault(l => l.Name == languageName)?.Code
                ?? throw new Exception(Resources.ErrorText_NotZalnomexLanguage);
        }

        /// <summary>
        /// The language property of a user set to the item of the Zalnomex locale; the error text says whether a task or
        /// a person's change asked for it.
        /// </summary>
        public PropertyValue GetUpdatedLanguageProperty(Vault vault, string locale, bool fromTask = true)
        {
            var languageProperty = vault.PropertyDefOperations.GetPropertyDef(this.Configuration.HubUserConfiguration.ProfileLanguage);
            // The mapping goes from locale to stored language name to value list item. An unknown
            // locale leaves the name null, and finding no item with it throws.
            var languageName = new StorageManager(vault).Languages?.FirstOrDefault(l => l.Code == locale)?.Name;
            var item = vault.ValueListItemOperations.GetValueListItems(languageProperty.ValueList).Cast<ValueListItem>().FirstOrDefault(i => i.Name == languageName)
                ?? throw new Exception(string.Format(fromTask ? Resources.ErrorTextTask_NotMFilesLanguage : Resources.ErrorText_NotMFilesLanguage, locale));
            // The lookup value is built with the property's own data type and the matched item's
            // ID.
            var value = new PropertyValue { PropertyDef = languageProperty.ID };
            value.TypedValue.SetValue(languageProperty.DataType, item.ID);
            return value;
        }

        /// <summary>
        /// The activity status selected on the user, by the items of <see cref="UserStatusConfiguration"/>.
        /// </summary>
        public ZalnomexActivityStatus GetUserActivityStatusFromLookup(ObjVerEx userObject)
        {
            var statuses = this.Configuration.HubUserConfiguration.UserStatusConfiguration;
            // -1 is used as "no status" when the activity property is not configured.
            int status = this.Configuration.HubUserConfiguration.ActivityStatus == null ? -1 : userObject.GetLookupID(this.Configuration.HubUserConfiguration.ActivityStatus);
            if (statuses == null || status == -1) return ZalnomexActivityStatus.NotDefined;
            // The selected item is compared with the configured waiting, enabled and disabled
            // items in turn; any other item gives NotDefined.
            if (status == statuses.UserWaitingStatus) return ZalnomexActivityStatus.Waiting;
            if (status == statuses.UserEnabledStatus) return ZalnomexActivityStatus.Enabled;
            if (status == statuses.UserDisabledStatus) return ZalnomexActivityStatus.Disabled;
            return ZalnomexActivityStatus.NotDefined;
        }

        /// <summary>
        /// The activity status of a Zalnomex account: disabled, waiting until activated, or enabled.
        /// </summary>
        public ZalnomexActivityStatus GetUserActivityStatusInZalnomex(UserDTO userInZalnomex)
        {
            // Disabled takes precedence: an account that is both disabled and not activated reads
            // as Disabled, not Waiting.
            return !userInZalnomex.Enabled ? ZalnomexActivityStatus.Disabled :
                !userInZalnomex.Activated ? ZalnomexActivityStatus.Waiting : ZalnomexActivityStatus.Enabled;
        }

        /// <summary>
        /// Selects the item of the activity status on the user.
        /// </summary>
        public void SetActivityLookupProperty(Vault vault, ObjVerEx userObject, ZalnomexActivityStatus activityStatus)
        {
            var statuses = this.Configuration.HubUserConfiguration.UserStatusConfiguration;
            // This needs UserStatusConfiguration to be set, as CreateNewUserImpl checks before
            // calling. NotDefined selects the configured not-defined item.
            MFIdentifier item = activityStatus == ZalnomexActivityStatus.Waiting ? statuses.UserWaitingStatus :
                activityStatus == ZalnomexActivityStatus.Enabled ? statuses.UserEnabledStatus :
                activityStatus == ZalnomexActivityStatus.Disabled ? statuses.UserDisabledStatus : statuses.UserNotDefinedStatus;
            // The item identifier is cast to its integer ID and written with the activity
            // property's own data type.
            userObject.SetProperty(this.Configuration.HubUserConfiguration.ActivityStatus, vault.PropertyDefOperations.GetPropertyDef(this.Configuration.HubUserConfiguration.ActivityStatus).DataType, (int)item);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Zalnomex.VAF.Configuration;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Extensions;
using MFiles.VAF.MultiserverMode;
using MFilesAPI;
using Zalnomex.VAF.Utility;
using Zalnomex.API.Client;
using MFiles.VAF.Configuration.JsonAdaptor;

namespace Zalnomex.VAF
{
    /// <summary>
    /// A class that provides the VAF application framework.
    /// </summary>
    /// <remarks>Do not remove this class.  While you are free to change the contents of this class,
    /// you *must* retain the class itself; the M-Files Admin application depends on it being present.</remarks>
    public partial class VaultApplication
        : MFiles.VAF.Extensions.ConfigurableVaultApplicationBase<AppConfiguration>
    {

        /// <summary>
        /// Return the Id of the provided hub/user. Guid can be null if there is no value assigned in M-Files or the value can't be converted to a Zalnomex Id,
        /// and check the ZalnomexIdFailure for more detailed info.
        /// </summary>
        public Guid? GetZalnomexId(ObjVerEx currentObject, out ZalnomexIdFailure idFailure)
        {
            PropertyValue guidProperty;
            // Callers treat Missing and NoValue as "not yet created in the portal" and
            // ValueNotGuid as an error. The checks must stay in this order: property, then text,
            // then parse.
            if (!currentObject.TryGetProperty(Configuration.ZalnomexGlobalSettings.ZalnomexId, out guidProperty))
            {
                idFailure = ZalnomexIdFailure.Missing;
                return null;
            }
            // Guid will always be returned as .LocalizedText
            if (string.IsNullOrEmpty(guidProperty.GetValueAsLocalizedText()))
            {
                idFailure = ZalnomexIdFailure.NoValue;
                return null;
            }
            // Any format Guid.TryParse accepts is taken, with or without braces or hyphens.
            if (!Guid.TryParse(guidProperty.GetValueAsLocalizedText(), out Guid guid))
            {
                idFailure = ZalnomexIdFailure.ValueNotGuid;
                return null;
            }
            idFailure = ZalnomexIdFailure.NoFailure;
            return guid;
        }

        /// <summary>
        /// Tries to get the hub guid from hub room url.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        internal Guid? GetHubGuidFromUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }
            return Guid.TryParse(url.Substring(url.LastIndexOf('/') + 1), out Guid hubGuid) ? hubGuid : (Guid?)null;
        }

        /// <summary>
        /// Returns a URL pointing to a view of room with a corresponding <see cref="Guid"/>.
        /// </summary>
        /// <param name="hubId">The Zalnomex Room Guid</param>
        /// <returns>URL of zalnomex room, empty string if VAF config URL is not set.</returns>
        internal string GetZalnomexRoomUrl(Guid? hubId = null)
        {
            string zalnomexApiUrl = Configuration.ZalnomexConnectionSettings.ZalnomexApiUrl;
            // An unset API URL gives an empty string instead of an exception, and callers have to
            // treat empty as "no link".
            if (string.IsNullOrEmpty(zalnomexApiUrl))
            {
                return string.Empty;
            }

            // The configured path is replaced, so the room path always starts at the host root. A
            // null hubId interpolates to nothing and yields "/Hub/".
            UriBuilder uriBuilder = new UriBuilder(zalnomexApiUrl)
            {
                Path = $"/Hub/{hubId}"
            };
            if (uriBuilder.Uri.IsDefaultPort)
            {
                // A port of -1 makes the builder use the scheme default, so no explicit port is
                // written when the configured one is already the default, e.g. https on 443.
                uriBuilder.Port = -1;
            }
            return uriBuilder.Uri.ToString();
        }

        /// <summary>
        /// Writes the URL of the hub's Zalnomex room into the hub URL property, when one is configured.
        /// </summary>
        internal void SetHubUrl(ObjVerEx hubObject, Guid hubGuid)
        {
            if (Configuration.HubConfiguration.HubUrlProperty != null)
            {
                hubObject.SetProperty(Configuration.HubConfiguration.HubUrlProperty, MFDataType.MFDatatypeText, GetZalnomexRoomUrl(hubGuid));
            }
        }

        /// <summary>
        /// Get the name of a property identified by <see cref="MFIdentifier"/>
        /// </summary>
        public string GetPropertyName(Vault vault, MFIdentifier property)
        {
            PropertyDef propertyDef;
            try
            {
                propertyDef = vault.PropertyDefOperations.GetPropertyDef(property.ID);
            }
            catch
            {
                // Any failure of the lookup is reported as "not found" with the property ID,
                // whatever its cause.
                throw new Exception($"Property {property.ID} not found.");
            }
            return propertyDef.Name;
        }

        /// <summary>
        /// Returns a <see cref="PropertyDef"/> of an object's class <see cref="ObjectClass.NamePropertyDef"/>
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="classId"></param>
        /// <returns></returns>
        public PropertyDef GetNameProperty(Vault vault, int classId)
        {
            int namePropertyDefId = vault.ClassOperations.GetObjectClass(classId).NamePropertyDef;
            // A NamePropertyDef of -1 is turned into an error here instead of being passed on to
            // GetPropertyDef.
            if (namePropertyDefId == -1)
            {
                throw new Exception(Properties.Resources.ErrorText_CannotGetNameProperty);
            }
            return vault.PropertyDefOperations.GetPropertyDef(namePropertyDefId);
        }

        /// <summary>
        /// Gets referenced invited users in object version.
        /// </summary>
        /// <param name="env">Command event</param>
        /// <param name="currentObject">Current object</param>
        /// <param name="ignoreUncreatedUsers">If user has not been created to zalnomex yet do not raise exceptions and skip it.</param>
        /// <returns>Dictinary of referenced users <see cref="Guid"/> and title</returns>
        /// <exception cref="Exception"></exception>
        public Dictionary<Guid, string> GetUsersInObjectVersion(EventHandlerEnvironment env, ObjVerEx currentObject, bool ignoreUncreatedUsers = false)
        {
            Dictionary<Guid, string> users = new Dictionary<Guid, string>();
            // The results of all rules are merged. A Guid found by several rules appears once,
            // with the title from the last rule that found it.
            foreach (CreateOrUpdateUserRule rule in Configuration.HubUserConfiguration.CreateOrUpdateRules)
            {
                // Rules without this property are skipped. With no such rule the result is empty.
                if (rule.HubInvitedUsersProperty != null)
                {
                    IEnumerable<Lookup> lookups = currentObject.GetLookups(rule.HubInvitedUsersProperty).Cast<Lookup>() ?? new Lookup[0];
                    Dictionary<Guid, string> found = lookups.Count() == 0 ?
                        new Dictionary<Guid, string>() : GetUserIdsFromUserLookups(env.Vault, lookups, ignoreUncreatedUsers);
                   
                    foreach (var entry in found)
                    {
                        users.AddOrUpdate(entry.Key, entry.Value);
                    }
                }
            }
            return users;
        }

        /// <summary>
        /// This works like GetUsersInObjectVersion for the designers property, but uncreated users
        /// are never ignored. Any referenced designer without a portal id throws.
        /// </summary>
        public Dictionary<Guid, string> GetHubDesignersInObjectVersion(EventHandlerEnvironment env, ObjVerEx currentObject)
        {
            Dictionary<Guid, string> users = new Dictionary<Guid, string>();
            foreach (CreateOrUpdateUserRule rule in Configuration.HubUserConfiguration.CreateOrUpdateRules)
            {
                if (rule.HubDesignersProperty != null)
                {
                    IEnumerable<Lookup> lookups = currentObject.GetLookups(rule.HubDesignersProperty).Cast<Lookup>() ?? new Lookup[0];
                    Dictionary<Guid, string> found = lookups.Count() == 0 ?
                        new Dictionary<Guid, string>() : GetUserIdsFromUserLookups(env.Vault, lookups);

                    foreach (var entry in found)
                    {
                        users.AddOrUpdate(entry.Key, entry.Value);
                    }
                }
            }
            return users;
        }

        // Gets user managers in object version.
        public Dictionary<Guid, string> GetUserManagersInObjectVersion(EventHandlerEnvironment env, ObjVerEx currentObject)
        {
            Dictionary<Guid, string> users = new Dictionary<Guid, string>();
            foreach (CreateOrUpdateUserRule rule in Configuration.HubUserConfiguration.CreateOrUpdateRules)
            {
                if (rule.UserManagersProperty != null)
                {
                    IEnumerable<Lookup> lookups = currentObject.GetLookups(rule.UserManagersProperty).Cast<Lookup>() ?? new Lookup[0];
                    // There is no ignore option here either. A referenced manager without a portal
                    // id throws.
                    Dictionary<Guid, string> found = lookups.Count() == 0 ?
                        new Dictionary<Guid, string>() : GetUserIdsFromUserLookups(env.Vault, lookups);

                    foreach (var entry in found)
                    {
                        users.AddOrUpdate(entry.Key, entry.Value);
                    }
                }
            }
            return users;
        }

        /// <summary>
        /// Gets admins in object version.
        /// </summary>
        /// <param name="env">Command event</param>
        /// <param name="currentObject">Current object</param>
        /// <returns>Dictinary of referenced users <see cref="Guid"/> and title</returns>
        /// <exception cref="Exception"></exception>
        public Dictionary<Guid, string> GetAdminsInObjectVersion(EventHandlerEnvironment env, ObjVerEx currentObject)
        {
            Dictionary<Guid, string> users = new Dictionary<Guid, string>();
            foreach (CreateOrUpdateUserRule rule in Configuration.HubUserConfiguration.CreateOrUpdateRules)
            {
                if (rule.HubAdminProperty != null)
                {
                    IEnumerable<Lookup> lookups = currentObject.GetLookups(rule.HubAdminProperty).Cast<Lookup>() ?? new Lookup[0];
                    // A referenced administrator without a portal id throws, because uncreated
                    // users cannot be skipped here.
                    Dictionary<Guid, string> found = lookups.Count() == 0 ?
                        new Dictionary<Guid, string>() : GetUserIdsFromUserLookups(env.Vault, lookups);

                    foreach (var entry in found)
                    {
                        users.AddOrUpdate(entry.Key, entry.Value);
                    }
                }
            }
            return users;
        }

        /// <summary>
        /// Gets referenced created company user groups in object version.
        /// </summary>
        /// <param name="env">Command event</param>
        /// <param name="currentObject">Current object</param>
        /// <returns>Dictinary of referenced user groups <see cref="Guid"/> and title.</returns>
        /// <exception cref="Exception"></exception>
        public Dictionary<Guid, string> GetCompanyGroupsForHubInObjectVersion(EventHandlerEnvironment env, ObjVerEx currentObject)
        {
            Dictionary<Guid, string> userGroups = new Dictionary<Guid, string>();
             // With no group rules configured, the result is an empty dictionary.
             if (Configuration.HubGroupConfiguration.CreateOrUpdateRules != null)
             {
                 foreach (CreateOrUpdateUserGroupRule rule in Configuration.HubGroupConfiguration.CreateOrUpdateRules)
                 {
                    if (rule.GroupPropertyForHubs != null)
                    {
                        IEnumerable<Lookup> lookups = currentObject.GetLookups(rule.GroupPropertyForHubs).Cast<Lookup>() ?? new Lookup[0];
                        foreach (Lookup item in lookups)
                        {
                            // Company groups can't have a hub guid assigned
                            ObjVerEx lookupObject = item.ToObjVerEx(env.Vault);
                            // Every lookup is checked before any id is read. A single group that
                            // has a hub id fails the whole call.
                            Guid? result = GetHubIdOfGroup(env.Vault, lookupObject, rule);
                            if (result != null)
                            {
                                // The property name is read only to build the message.
                                // GetPropertyName throws its own exception if the definition
                                // cannot be loaded.
                                string propName = GetPropertyName(env.Vault, rule.GroupPropertyForHubs);
                                throw new Exception(string.Format(Properties.Resources.ErrorText_HubGroupsInCompanyGroupLookup, propName));
                            }

                        }
                    
                        // Groups whose portal id is missing or empty are skipped silently here,
                        // unlike users. An unparsable group id still throws.
                        Dictionary<Guid, string> found = lookups.Count() == 0 ?
                            new Dictionary<Guid, string>() : GetGroupIdsFromGroupLookups(env.Vault, lookups);
                        
                        foreach (var entry in found)
                        {
                            userGroups.AddOrUpdate(entry.Key, entry.Value);
                        }
                    }
                }
             }         
            return userGroups;
        }

        /// <summary>
        /// Gets referenced created hub users groups in object version. Hub id of each group user is compared against currentHubId.
        /// </summary>
        /// <param name="env">Command event</param>
        /// <param name="currentObject">Current object</param>
        /// <param name="currentHubId">Current hub id to check if the property value has the same id assigned.</param>
        /// <exception cref="Exception"></exception>
        /// <returns>Dictinary of referenced user groups <see cref="Guid"/> and title.</returns>
        public Dictionary<Guid, string> GetHubGroupsForHubUpdateInObjectVersion(EventHandlerEnvironment env, ObjVerEx currentObject, Guid currentHubId)
        {
            Dictionary<Guid, string> userGroups = new Dictionary<Guid, string>();
            if (Configuration.HubGroupConfiguration.CreateOrUpdateRules != null)
            {
                foreach (CreateOrUpdateUserGroupRule rule in Configuration.HubGroupConfiguration.CreateOrUpdateRules)
                {
                    if (rule.HubGroupPropertyForHubs != null)
                    {
                        IEnumerable<Lookup> lookups = currentObject.GetLookups(rule.HubGroupPropertyForHubs).Cast<Lookup>() ?? new Lookup[0];
                        // Every lookup is validated before any id is collected. One group of the
                        // wrong kind or of another hub fails the whole call, and nothing is
                        // returned.
                        foreach (Lookup item in lookups)
                        {
                            // Though hub user groups can't have a company guid assigned
                            ObjVerEx lookupObject = item.ToObjVerEx(env.Vault);
                            // A null result covers both a company group and a hub id that cannot
                            // be read, and both are rejected with the same message.
                            Guid? result = GetHubIdOfGroup(env.Vault, lookupObject, rule);
                            // If no result -> the group has a company ID assigned to the GUID value or the value is invalid
                            if (result == null)
                            {
                                string propName = GetPropertyName(env.Vault, rule.HubGroupPropertyForHubs);
                                throw new Exception(string.Format(Properties.Resources.ErrorText_CompanyGroupsInHubGroupLookup, propName));
                            }
                            // result value must be the same for all referenced group to allow updating the list
                            else if (result.Value != currentHubId)
                            {
                                string propName = GetPropertyName(env.Vault, rule.HubGroupPropertyForHubs);
                                throw new Exception(string.Format(Properties.Resources.ErrorText_HubGroupsOfAnotherHubInLookup, propName));
                            }
                        }
                        Dictionary<Guid, string> found = lookups.Count() == 0 ? 
                            new Dictionary<Guid, string>() : GetGroupIdsFromGroupLookups(env.Vault, lookups);

                        foreach (var entry in found)
                        {
                            userGroups.AddOrUpdate(entry.Key, entry.Value);
                        }
                    }
                }
            }
            return userGroups;
        }


        /// <summary>
        /// This is the variant for a hub that is being created. Each group referenced through
        /// HubGroupPropertyForHubs must select this very object through HubSelectorForHubGroup, or
        /// the call throws.
        /// </summary>
        public Dictionary<Guid, string> GetHubGroupsForHubCreationInObjectVersion(EventHandlerEnvironment env, ObjVerEx currentObject)
        {
            Dictionary<Guid, string> userGroups = new Dictionary<Guid, string>();
            if (Configuration.HubGroupConfiguration.CreateOrUpdateRules != null)
            {
                foreach (CreateOrUpdateUserGroupRule rule in Configuration.HubGroupConfiguration.CreateOrUpdateRules)
                {
                    if (rule.HubGroupPropertyForHubs != null)
                    {
                        IEnumerable<Lookup> lookups = currentObject.GetLookups(rule.HubGroupPropertyForHubs).Cast<Lookup>() ?? new Lookup[0];
                        foreach (Lookup item in lookups)
                        {
                            // Though hub user groups can't have a company guid assigned
                            ObjVerEx lookupObject = item.ToObjVerEx(env.Vault);
                            // At creation the hub has no portal Guid yet, so ownership is checked
                            // through the group's hub selector lookup instead of GetHubIdOfGroup.
                            // A group without the selector property, or with an empty selector, is
                            // rejected as a company group.
                            if (lookupObject.TryGetProperty(rule.HubSelectorForHubGroup, out PropertyValue listHubIDProperty) && !string.IsNullOrEmpty(listHubIDProperty.GetValueAsLocalizedText()))
                            {
                                // Only the object ID is compared, so the selector must point at
                                // this hub object's vault ID.
                                if (listHubIDProperty.TypedValue.GetValueAsLookup().Item != currentObject.ObjID.ID)
                                {
                                    string propName = GetPropertyName(env.Vault, rule.HubGroupPropertyForHubs);
                                    throw new Exception(string.Format(Properties.Resources.ErrorText_HubGroupsOfAnotherHubInLookup, propName));
                                }
                            }
                            else
                            {
                                string propName = GetPropertyName(env.Vault, rule.HubGroupPropertyForHubs);
                                throw new Exception(string.Format(Properties.Resources.ErrorText_CompanyGroupsInHubGroupLookup, propName));
                            }
                        }
                        Dictionary<Guid, string> found = lookups.Count() == 0 ?
                            new Dictionary<Guid, string>() : GetGroupIdsFromGroupLookups(env.Vault, lookups);

                        foreach (var entry in found)
                        {
                            userGroups.AddOrUpdate(entry.Key, entry.Value);
                        }
                    }
                }
            }
            return userGroups;
        }

        /// <summary>
        /// Gets group ids with hub ids in user object.
        /// </summary>
        /// <param name="env"></param>
        /// <param name="objectVersion"></param>
        /// <returns>Dictionary of valid Zalnomex user group Ids and Zalnomex hub Ids. If hub Id can't be parsed then it will have a value null.</returns>
        public DictionaryWithName<Guid, Guid?> GetGroupsForUserInObjectVersion(EventHandlerEnvironment env, ObjVerEx objectVersion)
        {
            // A null object version gives an empty dictionary rather than an exception.
            if (objectVersion == null)
            {
                // Nothing to search, fall back to returning default;
                return new DictionaryWithName<Guid, Guid?>();
            }
            // User groups
            var userGroups = new DictionaryWithName<Guid, Guid?>();
            if (Configuration.HubGroupConfiguration.CreateOrUpdateRules != null)
            {
                foreach (CreateOrUpdateUserGroupRule rule in Configuration.HubGroupConfiguration.CreateOrUpdateRules)
                {
                    if (rule.GroupPropertyForUsers != null)
                    {
                        IEnumerable<Lookup> lookups = objectVersion.GetLookups(rule.GroupPropertyForUsers).Cast<Lookup>() ?? new Lookup[0];
                        // The helper skips groups without a portal id and throws on a non-Guid
                        // one. Each value is the group's hub id, or null when GetHubIdOfGroup
                        // finds none.
                        var found = GetGroupIdsWithHubIdsInUserObject(env.Vault, lookups);
                        foreach (var entry in found)
                        {
                            userGroups.AddOrUpdate(entry.Key, entry.Value);
                        }
                    }
                }
            }
            return userGroups;
        }


        /// <summary>
        /// Get Zalnomex users <see cref="Guid"/> and their object version titles from lookups.
        /// </summary>
        /// <param name="userLookups"></param>
        /// <param name="ignoreUncreatedUsers">If zalnomex user id is missing or has no value just ignore and skip it</param>
        /// <returns>Dictionary of <see cref="Guid"/> and title</returns>
        /// <exception cref="Exception"></exception>
        private Dictionary<Guid, string> GetUserIdsFromUserLookups(Vault vault, IEnumerable<Lookup> userLookups, bool ignoreUncreatedUsers = false)
        {
            Dictionary<Guid, string> users = new Dictionary<Guid, string>();
            foreach (Lookup lookup in userLookups)
            {
                ObjVerEx lookupObject = lookup.ToObjVerEx(vault);
                Guid? guid = GetZalnomexId(lookupObject, out ZalnomexIdFailure failOrSuccess);
                if (failOrSuccess == ZalnomexIdFailure.NoFailure)
                {
                    // A duplicate Guid keeps one entry, with the title of the last lookup that
                    // carried it.
                    users.AddOrUpdate(guid.Value, lookupObject.Title);
                }
                else if (failOrSuccess == ZalnomexIdFailure.Missing || failOrSuccess == ZalnomexIdFailure.NoValue)
                {
                    // Without the flag, a referenced user that has no portal id yet stops the
                    // whole call.
                    if (!ignoreUncreatedUsers)
                    {
                        throw new Exception(Properties.Resources.ErrorText_MissingUserGuid);
                    }
                    continue;
                }
                else if (failOrSuccess == ZalnomexIdFailure.ValueNotGuid)
                {
                    // An unparsable id always throws, even when ignoreUncreatedUsers is set.
                    throw new Exception(Properties.Resources.ErrorText_InvalidUserGuid);
                }
            }
            return users;
        }

        /// <summary>
        /// Get Zalnomex user groups <see cref="Guid"/> and their object version titles from lookups.
        /// Groups whose zalnomex guid is missing or has no value are skipped.
        /// </summary>
        /// <param name="lookups"></param>
        /// <returns>Dictionary of <see cref="Guid"/> and title</returns>
        /// <exception cref="Exception"></exception>
        private Dictionary<Guid, string> GetGroupIdsFromGroupLookups(Vault vault, IEnumerable<Lookup> lookups)
        {
            Dictionary<Guid, string> groups = new Dictionary<Guid, string>();
            foreach (Lookup lookup in lookups)
            {
                ObjVerEx lookupObject = lookup.ToObjVerEx(vault);
                Guid? guid = GetZalnomexId(lookupObject, out ZalnomexIdFailure failOrSuccess);
                if (failOrSuccess == ZalnomexIdFailure.NoFailure)
                {
                    groups.AddOrUpdate(guid.Value, lookupObject.Title);

                }
                else if (failOrSuccess == ZalnomexIdFailure.Missing || failOrSuccess == ZalnomexIdFailure.NoValue)
                {
                    continue;
                }
                else if (failOrSuccess == ZalnomexIdFailure.ValueNotGuid)
                {
                    throw new Exception(Properties.Resources.ErrorText_InvalidUserGroupGuid);
                }
            }
            return groups;
        }

        /// <summary>
        /// Get a dictionary of Zalnomex Group ids and their corresponding Zalnomex Hub ids, if found, and name from user object lookups. Only works for lookups - might not be exhaustive if multiple properties exist.
        /// </summary>
        /// <param name="lookups">Lookups to user groups</param>
        /// <returns>Dictionary of <see cref="Guid"/> and their Hub ids or null if hub guid is not found or config file is not loaded</returns>
        /// <exception cref="Exception"></exception>
        private DictionaryWithName<Guid, Guid?> GetGroupIdsWithHubIdsInUserObject(Vault vault, IEnumerable<Lookup> lookups)
        {
            DictionaryWithName<Guid, Guid?> userGroupsWithHubGuids = new DictionaryWithName<Guid, Guid?>();

            foreach (Lookup lookup in lookups)
            {
                ObjVerEx lookupObject = lookup.ToObjVerEx(vault);
                Guid? guid = GetZalnomexId(lookupObject, out ZalnomexIdFailure failOrSuccess);
                // If getting id failed then ignore and continue to the next one
                if (failOrSuccess == ZalnomexIdFailure.NoFailure)
                {
                    // The rule is matched from the group object itself, not from the rule whose
                    // property held the lookup, so the hub id is read with the group's own rule.
                    CreateOrUpdateUserGroupRule matchingRule = GetMatchingGroupObjectRule(lookupObject);
                    Guid? hubId = GetHubIdOfGroup(vault, lookupObject, matchingRule);
                    // Add to the dictionary, key is the ID of the object if Id exists, otherwise null.
                    userGroupsWithHubGuids.AddOrUpdate(guid.Value, new DictionaryWithNameData<Guid?>(hubId, lookupObject.Title));
                }
                // Property exists but it's not setup
                else if (failOrSuccess == ZalnomexIdFailure.Missing || failOrSuccess == ZalnomexIdFailure.NoValue)
                {
                    continue;
                }
                // The value can't be parsed into Guid
                else if (failOrSuccess == ZalnomexIdFailure.ValueNotGuid)
                {
                    throw new Exception(Properties.Resources.ErrorText_InvalidUserGroupGuid);
                }
            }
            return userGroupsWithHubGuids;
        }

        /// <summary>
        /// Returns the new hub status from a value property (only lookups) or an empty string
        /// if the status was not changed or the old value was empty.
        /// </summary>
        /// <param name="env"></param>
        /// <param name="hubGuid"></param>
        /// <param name="currentObject"></param>
        /// <param name="objVerChanges"></param>
        /// <returns><see cref="string"/> containing hub status for ZalnomexAPI or an empty string if the status did not change.</returns>
        /// <exception cref="Exception"></exception>
        private string GetNewHubStatusFromMFiles(EventHandlerEnvironment env, Guid hubGuid, ObjVerEx currentObject, ObjVerChanges objVerChanges)
        {
            string statusStr = string.Empty;
            HubConfiguration vaultHubConfig = Configuration.HubConfiguration;
            // Rights are checked before the versions are compared. A caller without the
            // ChangeHubStatus right gets an exception even when the status did not change. The
            // reason is appended in parentheses only when it is not blank.
            if (!CurrentUserHasRights(env, ZalnomexOperationType.ChangeHubStatus, out string cantChangeStatusReason, hubGuid))
            {
                throw new Exception(Properties.Resources.ErrorText_NoRightsToChangeHubStatus +
                    (!string.IsNullOrWhiteSpace(cantChangeStatusReason) ? " (" + cantChangeStatusReason + ")" : ""));
            }

            int newStatus = currentObject.GetLookupID(vaultHubConfig.HubStatusProperty);
            int oldStatus = objVerChanges.OldVersion.GetLookupID(vaultHubConfig.HubStatusProperty);
            // The code treats -1 on the old version as an empty status, and a first assignment is
            // not reported as a change. Example: old 5, new 7 returns the status string for 7. Old
            // -1, new 7 returns an empty string, and so does old 5, new 5.
            if (oldStatus != -1 && oldStatus != newStatus)
            {
                statusStr = GetHubStatusStringFromInt(newStatus);
            }
            return statusStr;
        }

        /// <summary>
        /// Get a dictionary of users that contain a reference to a corresponding hub user group object version. Only works for lookups - might not be exhaustive if multiple properties exist.
        /// </summary>
        /// <remarks>
        /// The dictionary will return all the users using the same rule (where the group is referenced) so other users, which are using different rules in the same class can't be returned.
        /// </remarks>
        /// <param name="groupObject">User group object version of object to search for</param>
        /// <param name="groupRule">Rule with property where to search the user from</param>
        /// <param name="zalnomexObjectReferenceSelection">Which users to return depending on whether they have been created to zalnomex</param>
        /// <returns>Dictionary of user object versions that are referencing the group object and respective rule</returns>
        private Dictionary<CreateOrUpdateUserRule, List<ObjVerEx>> GetUsersReferencingGroupObject(ObjVerEx groupObject, CreateOrUpdateUserGroupRule groupRule, ZalnomexObjectReferenceSelection zalnomexObjectReferenceSelection)
        {
            var foundReferences = new Dictionary<CreateOrUpdateUserRule, List<ObjVerEx>>();

            foreach (CreateOrUpdateUserRule userRule in Configuration.HubUserConfiguration.CreateOrUpdateRules)
            {
                // Only user objects of this rule's OTHubUser type are searched, through the group
                // rule's GroupPropertyForUsers.
                foreach (var userObject in groupObject.GetIndirectReferences(groupRule.GroupPropertyForUsers, userRule.OTHubUser))
                {
                    // The list is stored under the rule before the selection filter runs. A rule
                    // that matched only filtered-out users therefore still appears as a key with
                    // an empty list, so callers must check the list count and not just the key.
                    if (!foundReferences.TryGetValue(userRule, out List<ObjVerEx> objVersions))
                    {
                        objVersions = new List<ObjVerEx>();
                        foundReferences.AddOrUpdate(userRule, objVersions);
                    }
                    // Only HasValue is tested, so a user whose id property is absent, empty or not
                    // a Guid counts as uncreated. OnlyCreated keeps just users with a parsable
                    // Guid. An invalid id does not throw here, unlike in the lookup helpers.
                    Guid? userGuid = GetZalnomexId(userObject, out ZalnomexIdFailure idFailure);
                    if (zalnomexObjectReferenceSelection == ZalnomexObjectReferenceSelection.OnlyUncreated)
                    {
                        if (!userGuid.HasValue)
                        {
                            objVersions.Add(userObject);
                        }
                    }
                    else if (zalnomexObjectReferenceSelection == ZalnomexObjectReferenceSelection.OnlyCreated)
                    {
                        if (userGuid.HasValue)
                        {
                            objVersions.Add(userObject);
                        }
                    }
                    else if (zalnomexObjectReferenceSelection == ZalnomexObjectReferenceSelection.All)
                    {
                        objVersions.Add(userObject);
                    }
                }
            }
            return foundReferences;
        }

        /// <summary>
        /// Get a dictionary of user group object versions that contain a reference to a corresponding user object version.
        /// </summary>
        /// <remarks>
        /// The dictionary will return all the groups using the same rule (where the group is referenced) so other groups, which
        /// are using different rules in the same class can't be returned.
        /// </remarks>
        /// <param name="userObject">User object version to search group references for</param>
        /// <param name="userRule">Rule with property where to search the group reference from</param>
        /// <param name="zalnomexObjectReferenceSelection">Which groups to return depending on whether they have been created to zalnomex</param>
        /// <returns>Dictionary of group object versions that are referencing the user object and respective rule</returns>
        private Dictionary<CreateOrUpdateUserGroupRule, List<ObjVerEx>> GetGroupsReferencingUserObject(ObjVerEx userObject, CreateOrUpdateUserRule userRule, ZalnomexObjectReferenceSelection zalnomexObjectReferenceSelection)
        {
            var foundReferences = new Dictionary<CreateOrUpdateUserGroupRule, List<ObjVerEx>>();
            // Without group configuration no references are searched, and the result is empty.
            if (Configuration.HubGroupConfiguration == null || Configuration.HubGroupConfiguration.CreateOrUpdateRules == null)
            {
                return foundReferences;
            }
            foreach (CreateOrUpdateUserGroupRule groupRule in Configuration.HubGroupConfiguration.CreateOrUpdateRules)
            {
                // Only group objects of this rule's OTUserGroup type are searched, through the
                // user rule's HubInvitedUsersProperty.
                foreach (var groupObject in userObject.GetIndirectReferences(userRule.HubInvitedUsersProperty, groupRule.OTUserGroup))
                {
                    if (!foundReferences.TryGetValue(groupRule, out List<ObjVerEx> objVersions))
                    {
                        objVersions = new List<ObjVerEx>();
                        foundReferences.AddOrUpdate(groupRule, objVersions);
                    }
                    // The same selection applies to groups. Missing, empty and unparsable ids all
                    // count as uncreated, and the rule key is already added even when no group
                    // passes the filter.
                    Guid? groupGuid = GetZalnomexId(groupObject, out ZalnomexIdFailure idFailure);
                    if (zalnomexObjectReferenceSelection == ZalnomexObjectReferenceSelection.OnlyUncreated)
                    {
                        if (!groupGuid.HasValue)
                        {
                            objVersions.Add(groupObject);
                        }
                    }
                    else if (zalnomexObjectReferenceSelection == ZalnomexObjectReferenceSelection.OnlyCreated)
                    {
                        if (groupGuid.HasValue)
                        {
                            objVersions.Add(groupObject);
                        }
                    }
                    else if (zalnomexObjectReferenceSelection == ZalnomexObjectReferenceSelection.All)
                    {
                        objVersions.Add(groupObject);
                    }
                }
            }
            return foundReferences;
        }

        /// <summary>
        /// Gets group or user object version Zalnomex Id from <see cref="Lookup"/>.
        /// </summary>
        /// <param name="vault"></param>
        /// <param name="lookup"></param>
        /// <returns>Zalnomex <see cref="Guid"/> or default Guid if not found. To check if default guid was returned use <see cref="Guid.Empty"/></returns>
        public Guid GetZalnomexIdFromLookup(Vault vault, Lookup lookup)
        {
            ObjVerEx lookupObject = lookup.ToObjVerEx(vault);
            Guid? guid = GetZalnomexId(lookupObject, out ZalnomexIdFailure failOrSuccess);
            // Missing, empty and unparsable ids all map to the same result. Callers cannot tell
            // them apart and can only compare with Guid.Empty.
            if (guid == null)
            {
                // new Guid() equals Guid.Empty.
                return new Guid();
            }
            return guid.Value;
        }
    

        /// <summary>
        /// The first hub rule whose object type, and optional filters when they are checked, match the object; null when none does.
        /// </summary>
        public CreateOrUpdateHubRule GetMatchingHubObjectRule(ObjVerEx currentObject, bool checkOptionalFilters = true)
        {
            return Configuration.HubConfiguration.CreateOrUpdateRules?.FirstOrDefault(rule =>
                IsMatchingRule(currentObject, rule.OTHub, checkOptionalFilters ? rule.OptionalFilters : null));
        }

        /// <summary>
        /// The first user rule whose object type and optional filters match the object; null when none does.
        /// </summary>
        public CreateOrUpdateUserRule GetMatchingUserObjectRule(ObjVerEx currentObject)
        {
            return Configuration.HubUserConfiguration.CreateOrUpdateRules?.FirstOrDefault(rule =>
                IsMatchingRule(currentObject, rule.OTHubUser, rule.OptionalFilters));
        }

        /// <summary>
        /// The first user group rule whose object type and optional filters match the object; null when none does.
        /// </summary>
        public CreateOrUpdateUserGroupRule GetMatchingGroupObjectRule(ObjVerEx currentObject)
        {
            return Configuration.HubGroupConfiguration?.CreateOrUpdateRules?.FirstOrDefault(rule =>
                IsMatchingRule(currentObject, rule.OTUserGroup, rule.OptionalFilters));
        }

        private static bool IsMatchingRule(ObjVerEx currentObject, MFIdentifier objectType, SearchConditionsJA optionalFilters)
        {
            return objectType != null && currentObject.Type == objectType.ID &&
                (optionalFilters == null || optionalFilters.IsMatch(currentObject, true, -100));
        }

        /// <summary>
        /// The Zalnomex ID of the hub that the group's hub selector points at; null for a company group, or when the
        /// selected hub has no readable Zalnomex ID.
        /// </summary>
        public Guid? GetHubIdOfGroup(Vault vault, ObjVerEx groupObject, CreateOrUpdateUserGroupRule groupRule)
        {
            Lookup hubLookup = groupRule?.HubSelectorForHubGroup == null ? null :
                groupObject.GetLookups(groupRule.HubSelectorForHubGroup)?.Cast<Lookup>().FirstOrDefault();
            return hubLookup == null ? null : GetZalnomexId(hubLookup.ToObjVerEx(vault), out _);
        }

        /// <summary>
        /// The ID of the status item in <see cref="HubStatusConfiguration"/> that matches the hub's status in Zalnomex,
        /// or -1 for a status that has no item.
        /// </summary>
        public int GetHubStatusFromZalnomex(Guid hubGuid)
        {
            string status = zalnomexClient.GetHubStatus(hubGuid, out ErrorResultDTO statusError);
            if (statusError != null)
            {
                LogApiError(statusError, $"Failed to get the status of hub {hubGuid} from Zalnomex.");
                throw new Exception(Properties.Resources.ErrorText_FailedToGetHubStatus);
            }
            HubStatusConfiguration statuses = Configuration.HubConfiguration.HubStatusConfiguration;
            switch (status)
            {
                case "Active": return statuses.HubActiveStatus;
                case "Design": return statuses.HubDesignStatus;
                case "Inactive": return statuses.HubDisabledStatus;
                default: return -1;
            }
        }

        /// <summary>
        /// The Zalnomex status of a status item in <see cref="HubStatusConfiguration"/>; empty for another item.
        /// </summary>
        public string GetHubStatusStringFromInt(int hubStatus)
        {
            HubStatusConfiguration statuses = Configuration.HubConfiguration.HubStatusConfiguration;
            if (hubStatus == statuses.HubActiveStatus) return "Active";
            if (hubStatus == statuses.HubDesignStatus) return "Design";
            if (hubStatus == statuses.HubDisabledStatus) return "Inactive";
            return string.Empty;
        }

        /// <summary>
        /// The property of a user rule that holds the users of a hub role; hub owners are held with the admins.
        /// </summary>
        private static MFIdentifier GetRoleProperty(CreateOrUpdateUserRule userRule, UserOrGroupRole role)
        {
            switch (role)
            {
                case UserOrGroupRole.HubOrGroupUser: return userRule?.HubInvitedUsersProperty;
                case UserOrGroupRole.HubDesigner: return userRule?.HubDesignersProperty;
                case UserOrGroupRole.HubUserManager: return userRule?.UserManagersProperty;
                case UserOrGroupRole.HubAdmin:
                case UserOrGroupRole.HubOwner: return userRule?.HubAdminProperty;
                default: return null;
            }
        }

        /// <summary>
        /// The property of a group rule that holds groups of that kind.
        /// </summary>
        private static MFIdentifier GetGroupProperty(CreateOrUpdateUserGroupRule groupRule, GroupPropertyToUse propertyToUse)
        {
            switch (propertyToUse)
            {
                case GroupPropertyToUse.CompanyGroupForHub: return groupRule?.GroupPropertyForHubs;
                case GroupPropertyToUse.HubGroupForHub: return groupRule?.HubGroupPropertyForHubs;
                default: return groupRule?.GroupPropertyForUsers;
            }
        }

        /// <summary>
        /// Adds the object to the lookup property; false when it was there already.
        /// </summary>
        private static bool AddToLookups(ObjVerEx currentObject, MFIdentifier property, ObjVerEx item)
        {
            if (property == null || (currentObject.GetLookups(property)?.Cast<Lookup>().Any(l => l.Item == item.ID) ?? false))
            {
                return false;
            }
            currentObject.AddLookup(property, new MFIdentifier(item.ID.ToString()));
            return true;
        }

        /// <summary>
        /// Removes the object from the lookup property; false when it was not there.
        /// </summary>
        private static bool RemoveFromLookups(ObjVerEx currentObject, MFIdentifier property, ObjVerEx item)
        {
            if (property == null || !(currentObject.GetLookups(property)?.Cast<Lookup>().Any(l => l.Item == item.ID) ?? false))
            {
                return false;
            }
            currentObject.RemoveLookup(property, new MFIdentifier(item.ID.ToString()));
            return true;
        }

        /// <summary>
        /// Empties the properties that hold the given kind of lookups. Its callers fill them again at once, so whether the
        /// object changed is told by the additions that follow: this gives false.
        /// </summary>
        private static bool ClearLookups(ObjVerEx currentObject, IEnumerable<MFIdentifier> properties)
        {
            foreach (MFIdentifier property in properties.Where(p => p != null))
            {
                if (currentObject.TryGetProperty(property, out PropertyValue value) && !value.TypedValue.IsNULL())
                {
                    currentObject.SetProperty(property, MFDataType.MFDatatypeMultiSelectLookup, null);
                }
            }
            return false;
        }

        /// <summary>
        /// Whether any of the lookup properties now holds other objects than in the saved version of the object.
        /// </summary>
        private static bool DiffersFromSaved(ObjVerEx currentObject, IEnumerable<MFIdentifier> properties)
        {
            PropertyValues saved = currentObject.Vault.ObjectOperations.GetObjectVersionAndProperties(currentObject.ObjVer).Properties;
            IEnumerable<int> Items(PropertyValue value) => value == null || value.TypedValue.IsNULL()
                ? Enumerable.Empty<int>() : value.TypedValue.GetValueAsLookups().Cast<Lookup>().Select(l => l.Item).OrderBy(item => item);
            return properties.Where(p => p != null).Any(p => !Items(currentObject.Properties.SearchForProperty(p)).SequenceEqual(Items(saved.SearchForProperty(p))));
        }

        /// <summary>
        /// Adds the user objects with these Zalnomex IDs to the object's property of the role, the property of each
        /// user's own rule; users without an object are skipped, and logged when importing. True when the role's
        /// properties now differ from the saved object.
        /// </summary>
        public bool AddUsersToRoleLookups(EventHandlerEnvironment env, ObjVerEx currentObject, UserOrGroupRole role, IEnumerable<Guid> userIds, bool importing)
        {
            foreach (Guid userId in userIds)
            {
                ObjVerEx userObject = GetPersonByZalnomexGUID(env.Vault, userId.ToString());
                if (userObject == null)
                {
                    if (importing) Logger.Info($"Zalnomex user {userId} has no object in the vault and is left out of {currentObject.Title}.");
                    continue;
                }
                AddToLookups(currentObject, GetRoleProperty(GetMatchingUserObjectRule(userObject), role), userObject);
            }
            return DiffersFromSaved(currentObject, Configuration.HubUserConfiguration.CreateOrUpdateRules.Select(rule => GetRoleProperty(rule, role)));
        }

        /// <summary>
        /// Removes the user objects with these Zalnomex IDs, deleted ones too, from the object's property of the role. True
        /// when the role's properties now differ from the saved object.
        /// </summary>
        public bool RemoveUsersFromRoleLookups(EventHandlerEnvironment env, ObjVerEx currentObject, UserOrGroupRole role, IEnumerable<Guid> userIds)
        {
            foreach (Guid userId in userIds)
            {
                ObjVerEx userObject = GetPersonByZalnomexGUID(env.Vault, userId.ToString(), true);
                if (userObject != null)
                {
                    RemoveFromLookups(currentObject, GetRoleProperty(GetMatchingUserObjectRule(userObject), role), userObject);
                }
            }
            return DiffersFromSaved(currentObject, Configuration.HubUserConfiguration.CreateOrUpdateRules.Select(rule => GetRoleProperty(rule, role)));
        }

        /// <summary>
        /// Empties the object's properties of the role in every user rule.
        /// </summary>
        public bool ClearUserLookups(ObjVerEx currentObject, UserOrGroupRole role)
        {
            return ClearLookups(currentObject, Configuration.HubUserConfiguration.CreateOrUpdateRules.Select(rule => GetRoleProperty(rule, role)));
        }

        /// <summary>
        /// Adds the group objects with these Zalnomex IDs to the object's group property of each group's own rule. True
        /// when those properties now differ from the saved object.
        /// </summary>
        public bool AddGroupsToLookups(EventHandlerEnvironment env, ObjVerEx currentObject, GroupPropertyToUse propertyToUse, IEnumerable<Guid> groupIds)
        {
            foreach (Guid groupId in groupIds)
            {
                ObjVerEx groupObject = GetUserGroupByZalnomexGUID(env.Vault, groupId.ToString());
                if (groupObject != null)
                {
                    AddToLookups(currentObject, GetGroupProperty(GetMatchingGroupObjectRule(groupObject), propertyToUse), groupObject);
                }
            }
            return DiffersFromSaved(currentObject, (Configuration.HubGroupConfiguration?.CreateOrUpdateRules ?? new List<CreateOrUpdateUserGroupRule>()).Select(rule => GetGroupProperty(rule, propertyToUse)));
        }

        /// <summary>
        /// Empties the object's group properties of that kind in every group rule.
        /// </summary>
        public bool ClearGroupLookups(ObjVerEx currentObject, GroupPropertyToUse propertyToUse)
        {
            return ClearLookups(currentObject, (Configuration.HubGroupConfiguration?.CreateOrUpdateRules ?? new List<CreateOrUpdateUserGroupRule>()).Select(rule => GetGroupProperty(rule, propertyToUse)));
        }

        /// <summary>
        /// Adds the group to the groups of the user objects with these Zalnomex IDs, and saves each user that changed;
        /// users without an object are skipped, and logged when importing.
        /// </summary>
        public void AddGroupToUsersLookups(EventHandlerEnvironment env, ObjVerEx groupObject, IEnumerable<Guid> userIds, bool importing)
        {
            ChangeGroupOfUsers(env, groupObject, userIds, importing, AddToLookups, "added to");
        }

        /// <summary>
        /// Removes the group from the groups of the user objects with these Zalnomex IDs, and saves each user that changed.
        /// </summary>
        public void RemoveGroupFromUsersLookups(EventHandlerEnvironment env, ObjVerEx groupObject, IEnumerable<Guid> userIds, bool importing)
        {
            ChangeGroupOfUsers(env, groupObject, userIds, importing, RemoveFromLookups, "removed from");
        }

        private void ChangeGroupOfUsers(EventHandlerEnvironment env, ObjVerEx groupObject, IEnumerable<Guid> userIds, bool importing, Func<ObjVerEx, MFIdentifier, ObjVerEx, bool> change, string changeText)
        {
            MFIdentifier groupProperty = GetMatchingGroupObjectRule(groupObject)?.GroupPropertyForUsers;
            foreach (Guid userId in userIds)
            {
                ObjVerEx userObject = GetPersonByZalnomexGUID(env.Vault, userId.ToString());
                if (userObject == null)
                {
                    if (importing) Logger.Info($"Zalnomex user {userId} has no object in the vault, so group {groupObject.Title} is not {changeText} it.");
                }
                else if (change(userObject, groupProperty, groupObject))
                {
                    SavePropertiesAsCurrentUser(env, userObject);
                }
            }
        }

        /// <summary>
        /// Adds the group objects with these Zalnomex IDs to the user's groups and saves the user when it changed; unless
        /// only the target object is changed, the user is also added to the users of each group object, which is saved.
        /// </summary>
        public void AddUserToGroupsLookups(EventHandlerEnvironment env, ObjVerEx userObject, IEnumerable<Guid> groupIds, bool addToTargetObjectOnly)
        {
            if (AddGroupsToLookups(env, userObject, GroupPropertyToUse.GroupForUser, groupIds))
            {
                SavePropertiesAsCurrentUser(env, userObject);
            }
            Guid? userId = GetZalnomexId(userObject, out _);
            if (addToTargetObjectOnly || userId == null)
            {
                return;
            }
            foreach (Guid groupId in groupIds)
            {
                ObjVerEx groupObject = GetUserGroupByZalnomexGUID(env.Vault, groupId.ToString());
                if (groupObject != null && AddUsersToRoleLookups(env, groupObject, UserOrGroupRole.HubOrGroupUser, new[] { userId.Value }, false))
                {
                    SavePropertiesAsCurrentUser(env, groupObject);
                }
            }
        }

        /// <summary>
        /// Saves the changed properties of the object as a new version by the user of the event.
        /// </summary>
        public void SavePropertiesAsCurrentUser(EventHandlerEnvironment env, ObjVerEx currentObject)
        {
            currentObject.SetProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy, MFDataType.MFDatatypeLookup, env.CurrentUserID);
            currentObject.SaveProperties();
        }
    }
}

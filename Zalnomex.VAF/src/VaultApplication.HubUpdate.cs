/*
 * Reconciles a hub object in the vault with its hub in Zalnomex when the object is saved.
 * UpdateHub first rejects edits to locked properties, then reads the hub, its members and its
 * parent from Zalnomex. It compares each member category across the previous version, the current
 * version and Zalnomex to build two HubStateData sets: changes to push to Zalnomex and changes to
 * write back onto the object. Rights and validity checks run before anything is applied.
 * UpdateHubImpl then calls Zalnomex first and edits and saves the object last. The remaining
 * methods supply status, logo, automatic creation and validation.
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
using Zalnomex.VAF.Classes.Model;
using Zalnomex.VAF.Configuration;
using Zalnomex.VAF.Utility;

namespace Zalnomex.VAF
{
    /// <summary>
    /// VAF configuration
    /// </summary>
    public partial class VaultApplication :
        ConfigurableVaultApplicationBase<Configuration.AppConfiguration>
    {
        /// <summary>
        /// Performs updating of a Zalnomex Hub.
        /// </summary>
        /// <param name="env"></param>
        /// <param name="matchingRule">The M-Files Hub object type configuration.</param>
        /// <param name="hubInfo"></param>
        private void UpdateHub(EventHandlerEnvironment env, CreateOrUpdateHubRule matchingRule, HubInfo hubInfo)
        {
            // Runs for every matched hub update, including saves that end up changing nothing.
            Logger.Info($"UpdateHub triggered.");

            // This same ObjVerEx is later modified in place by UpdateHubImpl and saved, so every
            // read here happens before any write.
            ObjVerEx objectVersion = env.ObjVerEx;
            Vault vault = env.Vault;

            HubConfiguration hubConf = Configuration.HubConfiguration;

            // The first set collects what gets written onto the vault object. The second collects
            // what gets sent to Zalnomex. Both are filled only near the end, after every check has
            // passed.
            HubStateData mFilesUpdateData = new HubStateData();
            HubStateData zalnomexUpdateData = new HubStateData();

            // Compares the saved version with its previous version. Every HasChanged test below,
            // and the status and logo direction decisions, depend on this comparison.
            ObjVerChanges changedProperties = new ObjVerChanges(objectVersion);

            // The URL lock applies only when the old version held a URL whose GUID parses and
            // passes IsHubIDValid. An old URL that does not parse, or whose ID is not valid, can
            // still be changed freely.
            if (changedProperties.OldVersion != null && changedProperties.OldVersion.HasValue(hubConf.HubUrlProperty))
            {
                string oldHubUrl = changedProperties.OldVersion.GetPropertyText(hubConf.HubUrlProperty);
                Guid? oldHubGuid = GetHubGuidFromUrl(oldHubUrl);

                if (oldHubGuid != null &&
                    oldHubGuid.HasValue &&
                    this.IsHubIDValid(oldHubGuid.Value) &&
                    changedProperties.HasChanged(hubConf.HubUrlProperty))
                {
                    // The display name of the property is looked up only to fill the error
                    // message.
                    string propName = GetPropertyName(env.Vault, hubConf.HubUrlProperty);
                    throw new Exception(String.Format(Properties.Resources.ErrorText_CannotChangeCriticalProperty, propName));
                }
            }

            // When a URL is present, its GUID must equal the identifier of the matched hub. A URL
            // that yields no GUID fails this check too, so an unparseable URL also stops the save.
            if (objectVersion.HasValue(hubConf.HubUrlProperty))
            {
                string hubUrlInMFiles = objectVersion.GetPropertyText(hubConf.HubUrlProperty);
                Guid? hubGuidInMFiles = GetHubGuidFromUrl(hubUrlInMFiles);

                if (hubGuidInMFiles == null || hubGuidInMFiles.Value != hubInfo.Identifier)
                {
                    string propName = GetPropertyName(env.Vault, hubConf.HubUrlProperty);
                    string hubIdentifierProperty = GetPropertyName(env.Vault, Configuration.ZalnomexGlobalSettings.ZalnomexId);

                    throw new Exception(string.Format(Properties.Resources.ErrorText_HubURLMustMatchID, propName, hubIdentifierProperty));
                }
            }

            string hubNameInMFiles = "";

            MFIdentifier configuredHubNameProp = matchingRule.HubNameProperty;

            // The localized text is used only to test for emptiness; the unlocalized text is what
            // gets compared with Zalnomex. If the name property is missing or empty, the name
            // stays "".
            if (configuredHubNameProp != null && objectVersion.HasProperty(configuredHubNameProp) && objectVersion.TryGetProperty(configuredHubNameProp, out PropertyValue hubNamePropertyValue) && !string.IsNullOrEmpty(hubNamePropertyValue.GetValueAsLocalizedText()))
            {
                hubNameInMFiles = hubNamePropertyValue.GetValueAsUnlocalizedText();
            }

            // Once the template selector property exists on the object, any change to it stops the
            // save.
            if (hubConf.HubTemplateSelectorProperty != null && objectVersion.HasProperty(hubConf.HubTemplateSelectorProperty))
            {
                if (changedProperties.HasChanged(hubConf.HubTemplateSelectorProperty))
                {
                    string propName = GetPropertyName(env.Vault, hubConf.HubTemplateSelectorProperty);
                    throw new Exception(String.Format(Properties.Resources.ErrorText_CannotChangeProperty, propName));
                }
            }

            // A parent change is refused when the previous version already had the property, or
            // when the new value is not empty. The only change let through is the property newly
            // appearing with an empty value.
            if (matchingRule.HubParentProperty != null &&
                objectVersion.TryGetProperty(matchingRule.HubParentProperty, out PropertyValue hubParentValue) &&
                changedProperties.HasChanged(matchingRule.HubParentProperty) &&
                (objectVersion.PreviousVersion.HasProperty(matchingRule.HubParentProperty)
                || !string.IsNullOrEmpty(hubParentValue.GetValueAsLocalizedText())))
            {
                string propName = GetPropertyName(env.Vault, matchingRule.HubParentProperty);
                throw new Exception(String.Format(Properties.Resources.ErrorText_CannotChangeProperty, propName));
            }

            // The whole comparison depends on this hub record: its name feeds the name sync, and
            // its name and Id feed the parent lookup. A failed read stops the save before anything
            // is changed.
            HubResourceDTO hubInZalnomex = this.zalnomexClient.GetHubData(hubInfo.Identifier, out var hubError);
            if (hubError != null)
            {
                LogApiError(hubError, $"Failed to get information for hub {hubInfo} from M-Files Zalnomex.");

                throw new Exception(Properties.Resources.ErrorText_FailedToGetHubData);
            }

            // -1 and "" mean "no status change". Status flows one way per run: if the M-Files
            // status changed, it is pushed to Zalnomex; otherwise any Zalnomex status is pulled
            // back.
            string newHubStatus = "";
            int newHubStatusInZalnomex = -1;

            // Defaults to the status in the saved version. It is used as the status passed to the
            // access and logo rights checks.
            int mFilesHubStatus = objectVersion.GetLookupID(hubConf.HubStatusProperty);

            if (changedProperties.HasChanged(hubConf.HubStatusProperty))
            {
                // The M-Files status change wins. In this branch the Zalnomex status is not read
                // at all.
                newHubStatus = GetNewHubStatusFromMFiles(env, hubInfo.Identifier, objectVersion, changedProperties);
            }
            else
            {
                // This compares against the old version's status rather than the current one, so
                // an unchanged status still picks up an edit made in Zalnomex.
                newHubStatusInZalnomex = GetNewHubStatusFromZalnomex(hubInfo.Identifier, changedProperties);
                if (newHubStatusInZalnomex != -1)
                {
                    // The status pulled from Zalnomex replaces the M-Files value, so the rights
                    // checks below judge against the status the hub will actually have.
                    mFilesHubStatus = newHubStatusInZalnomex;
                }
            }

            // These receive, per rule, the group lookups the creation step handles. They are
            // filled through ref parameters.
            Dictionary<CreateOrUpdateUserGroupRule, List<Lookup>> hubAdminLookupsFromAutomaticObjects = null;
            Dictionary<CreateOrUpdateUserGroupRule, List<Lookup>> companyGroupLookupsFromAutomaticObjects = null;

            // Automatically created user and group objects are made before users are read from
            // Zalnomex, so the reads below see them.
            AutomaticZalnomexObjectCreation(env, objectVersion, hubInfo.Identifier, UserOrGroupRole.HubAdmin, ref hubAdminLookupsFromAutomaticObjects, ref companyGroupLookupsFromAutomaticObjects);

            // One snapshot of hub members drives every Zalnomex-side set below. A read failure
            // stops the save.
            ICollection<HubUserDTO> hubUsers = this.zalnomexClient.GetHubUsers(hubInfo.Identifier, out var hubUserError);
            if (hubUserError != null)
            {
                LogApiError(hubUserError, $"Failed to get hub users from Zalnomex for hub {hubInfo} upon hub update.");

                throw new Exception(Properties.Resources.ErrorText_FailedToGetHubUsers);
            }

            // The previous-version role sets are the baseline for judging what this edit added or
            // removed.
            Dictionary<Guid, string> userManagersInPreviousVersion = this.GetUserManagersInObjectVersion(env, objectVersion.PreviousVersion);
            Dictionary<Guid, string> hubDesignersInPreviousVersion = this.GetHubDesignersInObjectVersion(env, objectVersion.PreviousVersion);

            // Hub admins and owners count as user managers and designers even without the explicit
            // room role. Only enabled Zalnomex entries are considered.
            Dictionary<Guid, string> allUserManagersInZalnomex = hubUsers.Where(x => x.Enabled && (x.RoomRoles.Contains("UserManager") || x.RoomAdmin || x.RoomOwner)).Select(x => new KeyValuePair<Guid, string>(x.Id, x.DisplayName)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            Dictionary<Guid, string> allHubDesignersInZalnomex = hubUsers.Where(x => x.Enabled && (x.RoomRoles.Contains("Designer") || x.RoomAdmin || x.RoomOwner)).Select(x => new KeyValuePair<Guid, string>(x.Id, x.DisplayName)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

            Dictionary<Guid, string> userManagersInCurrentVersion = this.GetUserManagersInObjectVersion(env, objectVersion);
            Dictionary<Guid, string> hubDesignersInCurrentVersion = this.GetHubDesignersInObjectVersion(env, objectVersion);

            // Intersect and Except here compare whole key/value pairs, so the Guid and the display
            // name must both match. A user whose display name differs between M-Files and Zalnomex
            // counts as a different entry in these set operations. DistinctBy only removes
            // repeated Guids afterwards.
            Dictionary<Guid, string> unchangedHubDesigners = hubDesignersInCurrentVersion.Intersect(allHubDesignersInZalnomex).Intersect(hubDesignersInPreviousVersion).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            // Unchanged holders are those present in the current version, in Zalnomex and in the
            // previous version alike. The sets are handed to UpdateHubImpl for the Zalnomex access
            // update.
            Dictionary<Guid, string> unchangedUserManagers = userManagersInCurrentVersion.Intersect(allUserManagersInZalnomex).Intersect(userManagersInPreviousVersion).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

            // Admins and owners are removed from the unchanged sets, because they only counted as
            // designers and managers implicitly. For example, an owner listed as designer in both
            // versions is left out of unchangedHubDesigners.
            unchangedHubDesigners = unchangedHubDesigners.Except(hubUsers.Where(x => x.Enabled && (x.RoomAdmin || x.RoomOwner)).Select(x => new KeyValuePair<Guid, string>(x.Id, x.DisplayName))).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            unchangedUserManagers = unchangedUserManagers.Except(hubUsers.Where(x => x.Enabled && (x.RoomAdmin || x.RoomOwner)).Select(x => new KeyValuePair<Guid, string>(x.Id, x.DisplayName))).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

            // A designer or user manager counts as added in M-Files only if neither the previous
            // version nor Zalnomex already has them. For example, previous {A,B}, current {B,C}
            // and Zalnomex {B,D} give added {C} and removed {A}.
            Dictionary<Guid, string> knownUserManagers = userManagersInPreviousVersion.Union(allUserManagersInZalnomex).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            Dictionary<Guid, string> knownHubDesigners = hubDesignersInPreviousVersion.Union(allHubDesignersInZalnomex).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

            Dictionary<Guid, string> addedUserManagersInMFiles = userManagersInCurrentVersion.Except(knownUserManagers).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            // Removals made in M-Files compare only the two versions. Someone present before and
            // absent now counts as removed, whatever Zalnomex holds.
            Dictionary<Guid, string> removedUserManagersInMFiles = userManagersInPreviousVersion.Except(userManagersInCurrentVersion).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            Dictionary<Guid, string> addedHubDesignersInMFiles = hubDesignersInCurrentVersion.Except(knownHubDesigners).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            Dictionary<Guid, string> removedHubDesignersInMFiles = hubDesignersInPreviousVersion.Except(hubDesignersInCurrentVersion).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

            // Zalnomex-side changes are measured against the current version. With previous {A,B},
            // current {B,C} and Zalnomex {B,D}, this gives {D}. The removed set is (previous ∩
            // current) minus Zalnomex minus added, which is {B} minus {B,D}, so it is empty.
            Dictionary<Guid, string> addedUserManagersInZalnomex = allUserManagersInZalnomex.Except(userManagersInCurrentVersion).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            Dictionary<Guid, string> removedUserManagersInZalnomex = userManagersInPreviousVersion.Intersect(userManagersInCurrentVersion).Except(allUserManagersInZalnomex).Except(addedUserManagersInZalnomex).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            Dictionary<Guid, string> addedHubDesignersInZalnomex = allHubDesignersInZalnomex.Except(hubDesignersInCurrentVersion).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            Dictionary<Guid, string> removedHubDesignersInZalnomex = hubDesignersInPreviousVersion.Intersect(hubDesignersInCurrentVersion).Except(allHubDesignersInZalnomex).Except(addedHubDesignersInZalnomex).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

            // Anyone this edit removed in M-Files is dropped from the Zalnomex additions, so the
            // removal is not undone by copying them back from Zalnomex.
            addedUserManagersInZalnomex = addedUserManagersInZalnomex.Except(removedUserManagersInMFiles).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            addedHubDesignersInZalnomex = addedHubDesignersInZalnomex.Except(removedHubDesignersInMFiles).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

            // Zalnomex members are split by Kind: InternalUser and ExternalUser give users, Group
            // gives company groups and HubGroup gives hub groups. Admins and owners of any kind go
            // into the admin set. Disabled entries are left out, so to every comparison below they
            // look absent.
            Dictionary<Guid, string> userGuidsInZalnomex = hubUsers.Where(x => x.Enabled && (x.Kind == "InternalUser" || x.Kind == "ExternalUser")).Select(x => new KeyValuePair<Guid, string>(x.Id, x.DisplayName)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            Dictionary<Guid, string> adminGuidsInZalnomex = hubUsers.Where(x => x.Enabled && (x.RoomAdmin || x.RoomOwner)).Select(x => new KeyValuePair<Guid, string>(x.Id, x.DisplayName)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            Dictionary<Guid, string> companyGroupGuidsInZalnomex = hubUsers.Where(x => x.Enabled && x.Kind == "Group").Select(x => new KeyValuePair<Guid, string>(x.Id, x.DisplayName)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            Dictionary<Guid, string> hubGroupGuidsInZalnomex = hubUsers.Where(x => x.Enabled && x.Kind == "HubGroup").Select(x => new KeyValuePair<Guid, string>(x.Id, x.DisplayName)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

            // The same four categories are read from the previous and current versions. This gives
            // three sources per category: previous, current and Zalnomex.
            Dictionary<Guid, string> userGuidsInPreviousVersion = this.GetUsersInObjectVersion(env, objectVersion.PreviousVersion, false);
            Dictionary<Guid, string> adminGuidsInPreviousVersion = this.GetAdminsInObjectVersion(env, objectVersion.PreviousVersion);
            Dictionary<Guid, string> companyGroupGuidsInPreviousVersion = this.GetCompanyGroupsForHubInObjectVersion(env, objectVersion.PreviousVersion);
            Dictionary<Guid, string> hubGroupGuidsInPreviousVersion = this.GetHubGroupsForHubUpdateInObjectVersion(env, objectVersion.PreviousVersion, hubInfo.Identifier);

            Dictionary<Guid, string> userGuidsInCurrentVersion = this.GetUsersInObjectVersion(env, objectVersion, false);
            Dictionary<Guid, string> adminGuidsInCurrentVersion = this.GetAdminsInObjectVersion(env, objectVersion);
            Dictionary<Guid, string> companyGroupGuidsInCurrentVersion = this.GetCompanyGroupsForHubInObjectVersion(env, objectVersion);
            Dictionary<Guid, string> hubGroupGuidsInCurrentVersion = this.GetHubGroupsForHubUpdateInObjectVersion(env, objectVersion, hubInfo.Identifier);

            Guid? serviceAccountUserGuid = null;

            // The service account lookup applies only with integration-account authentication
            // and a configured email. Without a match, the lookup is logged and the
            // remaining steps run with no service-account guard.
            if (Configuration.ZalnomexConnectionSettings.AuthenticationKind == AuthenticationKind.IntegrationAccount &&
                !string.IsNullOrEmpty(Configuration.ZalnomexConnectionSettings.ZalnomexIntegrationAccount.ZalnomexServiceAccountEmail))
            {
                // A failed search leaves the Guid null and fills the error, which is logged below
                // instead of thrown.
                serviceAccountUserGuid = this.zalnomexClient.SearchForUser(Configuration.ZalnomexConnectionSettings.ZalnomexIntegrationAccount.ZalnomexServiceAccountEmail, out var userSearchError);

                if (serviceAccountUserGuid != null)
                {
                    // Dropping the service account from the users or admins in this edit stops the
                    // save. For example, if its Guid was in previous users but not in current
                    // users, the exception is thrown.
                    if ((userGuidsInPreviousVersion.ContainsKey(serviceAccountUserGuid.Value) && !userGuidsInCurrentVersion.ContainsKey(serviceAccountUserGuid.Value)) ||
                        (adminGuidsInPreviousVersion.ContainsKey(serviceAccountUserGuid.Value) && !adminGuidsInCurrentVersion.ContainsKey(serviceAccountUserGuid.Value)))
                    {
                        throw new Exception(Properties.Resources.ErrorText_CannotRemoveServiceAccount);
                    }
                }
                else
                {
                    // A missing match does not stop the update.
                    LogApiError(userSearchError, "No Zalnomex user found for the configured service account email.");
                }
            }

            // A user who existed in the previous version but is missing from Zalnomex users gets
            // resent when they move between the user and admin roles, so Zalnomex receives the new
            // role.
            IEnumerable<KeyValuePair<Guid, string>> newAdminUsersInMFilesForExistingUsersInZalnomex = adminGuidsInCurrentVersion.Where(x => !userGuidsInZalnomex.ContainsKey(x.Key) && userGuidsInPreviousVersion.ContainsKey(x.Key) && !adminGuidsInPreviousVersion.ContainsKey(x.Key));
            // This is the reverse move: someone who was both user and admin before is now only a
            // user, and is absent from Zalnomex users.
            IEnumerable<KeyValuePair<Guid, string>> adminsMovingToUserRoleInMFiles = userGuidsInCurrentVersion.Where(x => !adminGuidsInCurrentVersion.ContainsKey(x.Key) && !userGuidsInZalnomex.ContainsKey(x.Key) && userGuidsInPreviousVersion.ContainsKey(x.Key) && adminGuidsInPreviousVersion.ContainsKey(x.Key));

            // Users to add to Zalnomex are the new users and admins absent from both Zalnomex and
            // the previous version, plus role movers, plus new managers and designers not yet hub
            // users. The result is deduplicated by Guid.
            Dictionary<Guid, string> addedUsersToHubInMFiles = userGuidsInCurrentVersion.Union(adminGuidsInCurrentVersion).DistinctBy(e => e.Key).ToDictionary().Where(x => !userGuidsInZalnomex.ContainsKey(x.Key) && !userGuidsInPreviousVersion.ContainsKey(x.Key)).Concat(newAdminUsersInMFilesForExistingUsersInZalnomex).Concat(adminsMovingToUserRoleInMFiles).Concat(addedUserManagersInMFiles.Except(userGuidsInZalnomex)).Concat(addedHubDesignersInMFiles.Except(userGuidsInZalnomex)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            // A removal is sent only for users who are in Zalnomex, were in the previous version
            // and are gone from the current one. Users who were never synced are not sent as
            // removals.
            Dictionary<Guid, string> removedUsersFromHubInMFiles = userGuidsInZalnomex.Where(x => userGuidsInPreviousVersion.ContainsKey(x.Key) && !userGuidsInCurrentVersion.ContainsKey(x.Key)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            // Someone who left the user property but entered the admin property is moving role,
            // not leaving the hub.
            Dictionary<Guid, string> usersMovingToAdminRoleInMFiles = userGuidsInZalnomex.Where(x => userGuidsInPreviousVersion.ContainsKey(x.Key) && !adminGuidsInPreviousVersion.ContainsKey(x.Key) && !userGuidsInCurrentVersion.ContainsKey(x.Key) && adminGuidsInCurrentVersion.ContainsKey(x.Key)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            // Subtracting the movers prevents a removal that would revoke the access just granted
            // as admin. For example, previous users {A}, current admins {A} gives a removal of {A}
            // without this line, and an empty removal with it.
            removedUsersFromHubInMFiles = removedUsersFromHubInMFiles.Except(usersMovingToAdminRoleInMFiles).ToDictionary(x => x.Key, x => x.Value);

            // A new admin is sent only when absent from both the previous version and the Zalnomex
            // admins, so admins already known on either side are not re-sent.
            Dictionary<Guid, string> addedAdminsInMFiles = adminGuidsInCurrentVersion.Where(x => !adminGuidsInZalnomex.ContainsKey(x.Key) && !adminGuidsInPreviousVersion.ContainsKey(x.Key)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            // Admin rights are revoked in Zalnomex when a previous admin is now only a user. They
            // are also revoked when a Zalnomex admin is newly added as a plain user in M-Files.
            Dictionary<Guid, string> removedAdminsInMFiles = adminGuidsInZalnomex.Where(x => adminGuidsInPreviousVersion.ContainsKey(x.Key) && userGuidsInCurrentVersion.ContainsKey(x.Key) && !adminGuidsInCurrentVersion.ContainsKey(x.Key)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            Dictionary<Guid, string> zalnomexAdminsAddedAsUsersInMFiles = adminGuidsInZalnomex.Where(x => !userGuidsInPreviousVersion.ContainsKey(x.Key) && userGuidsInCurrentVersion.ContainsKey(x.Key) && !adminGuidsInCurrentVersion.ContainsKey(x.Key)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            // Both revocation cases go to Zalnomex as one set.
            removedAdminsInMFiles = removedAdminsInMFiles.Concat(zalnomexAdminsAddedAsUsersInMFiles).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

            // The service account is also kept out of every user and admin change sent to
            // Zalnomex, so its role there is never altered by a vault edit.
            if (serviceAccountUserGuid.HasValue)
            {
                // Each Remove does nothing when the Guid is not in that set.
                addedUsersToHubInMFiles.Remove(serviceAccountUserGuid.Value);
                removedUsersFromHubInMFiles.Remove(serviceAccountUserGuid.Value);
                addedAdminsInMFiles.Remove(serviceAccountUserGuid.Value);
                removedAdminsInMFiles.Remove(serviceAccountUserGuid.Value);
            }

            // A company group counts as added only when it is new to both Zalnomex and the
            // previous version. It counts as removed only when Zalnomex has it, the previous
            // version had it and the current version lacks it.
            Dictionary<Guid, string> addedCompanyGroups = companyGroupGuidsInCurrentVersion.Where(x => !companyGroupGuidsInZalnomex.ContainsKey(x.Key) && !companyGroupGuidsInPreviousVersion.ContainsKey(x.Key)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            Dictionary<Guid, string> removedCompanyGroups = companyGroupGuidsInZalnomex.Where(x => companyGroupGuidsInPreviousVersion.ContainsKey(x.Key) && !companyGroupGuidsInCurrentVersion.ContainsKey(x.Key)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

            // Hub groups cannot be added from this update. A hub group that is new in M-Files and
            // unknown to Zalnomex stops the save.
            if (hubGroupGuidsInCurrentVersion.Where(x => !hubGroupGuidsInZalnomex.ContainsKey(x.Key) && !hubGroupGuidsInPreviousVersion.ContainsKey(x.Key)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value).Count > 0)
            {
                throw new Exception(Properties.Resources.ErrorText_NoNewHubGroupsHere);
            }

            // Hub group removals follow the same three-way rule as company groups.
            Dictionary<Guid, string> removedHubGroups = hubGroupGuidsInZalnomex.Where(x => hubGroupGuidsInPreviousVersion.ContainsKey(x.Key) && !hubGroupGuidsInCurrentVersion.ContainsKey(x.Key)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

            // Each check throws at its first failing set, so admin problems are reported before
            // user, manager and designer problems. The group check comes last.
            CheckUsersAddedToHubRole(addedAdminsInMFiles, UserOrGroupRole.HubAdmin);
            CheckUsersAddedToHubRole(addedUsersToHubInMFiles, UserOrGroupRole.HubOrGroupUser);
            CheckUsersAddedToHubRole(addedUserManagersInMFiles, UserOrGroupRole.HubUserManager);
            CheckUsersAddedToHubRole(addedHubDesignersInMFiles, UserOrGroupRole.HubDesigner);
            CheckAddedGroups(addedCompanyGroups);

            // Remaining sets describe changes made in Zalnomex that must be written back to
            // M-Files. Current admins with no user role anywhere are added as users so the M-Files
            // record stays consistent.
            Dictionary<Guid, string> adminsWithoutUserRoleInMFiles = adminGuidsInCurrentVersion.Where(x => !userGuidsInCurrentVersion.ContainsKey(x.Key) && !userGuidsInZalnomex.ContainsKey(x.Key) && !userGuidsInPreviousVersion.ContainsKey(x.Key)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            // A user who became only an admin in this edit is written back as a user as well.
            Dictionary<Guid, string> usersPromotedToAdminInMFiles = userGuidsInPreviousVersion.Where(x => !adminGuidsInPreviousVersion.ContainsKey(x.Key) && adminGuidsInCurrentVersion.ContainsKey(x.Key) && !userGuidsInCurrentVersion.ContainsKey(x.Key)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            // Zalnomex users that neither version lists are written back as new users, together
            // with the two admin cases above.
            Dictionary<Guid, string> addedUsers = userGuidsInZalnomex.Where(x => !userGuidsInPreviousVersion.ContainsKey(x.Key) && !userGuidsInCurrentVersion.ContainsKey(x.Key)).Concat(adminsWithoutUserRoleInMFiles).Concat(usersPromotedToAdminInMFiles).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

            // A user missing from Zalnomex's user list who is still an admin in both versions is
            // written back as removed from users only.
            Dictionary<Guid, string> adminsRemovedAsUsersInZalnomex = userGuidsInPreviousVersion.Where(x => !userGuidsInZalnomex.ContainsKey(x.Key) && adminGuidsInPreviousVersion.ContainsKey(x.Key) && userGuidsInCurrentVersion.ContainsKey(x.Key) && adminGuidsInCurrentVersion.ContainsKey(x.Key)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            // A plain user listed in both versions but gone from Zalnomex users is removed from
            // the object's users.
            Dictionary<Guid, string> removedUsersFromHub = userGuidsInPreviousVersion.Where(x => !userGuidsInZalnomex.ContainsKey(x.Key) && !adminGuidsInPreviousVersion.ContainsKey(x.Key) && userGuidsInCurrentVersion.ContainsKey(x.Key) && !adminGuidsInCurrentVersion.ContainsKey(x.Key)).Concat(adminsRemovedAsUsersInZalnomex).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

            // A Zalnomex admin who is a plain user in both versions was promoted in Zalnomex. The
            // promotion is written back as an admin role.
            Dictionary<Guid, string> usersPromotedToAdminInZalnomex = adminGuidsInZalnomex.Where(x => userGuidsInPreviousVersion.ContainsKey(x.Key) && !adminGuidsInPreviousVersion.ContainsKey(x.Key) && userGuidsInCurrentVersion.ContainsKey(x.Key) && !adminGuidsInCurrentVersion.ContainsKey(x.Key)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            // Zalnomex admins unknown in any role to both versions are also added as admins.
            Dictionary<Guid, string> addedAdminRoles = adminGuidsInZalnomex.Where(x => !userGuidsInPreviousVersion.ContainsKey(x.Key) && !adminGuidsInPreviousVersion.ContainsKey(x.Key) && !userGuidsInCurrentVersion.ContainsKey(x.Key) && !adminGuidsInCurrentVersion.ContainsKey(x.Key)).Concat(usersPromotedToAdminInZalnomex).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

            // Admins kept in both places but without a user entry in M-Files go into the admin
            // write-back set alongside admins Zalnomex dropped.
            Dictionary<Guid, string> retainedAdminsWithoutUserRole = adminGuidsInPreviousVersion.Where(x => adminGuidsInZalnomex.ContainsKey(x.Key) && adminGuidsInCurrentVersion.ContainsKey(x.Key) && !userGuidsInCurrentVersion.ContainsKey(x.Key)).ToList().DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            // Admins listed in both versions but no longer admins in Zalnomex are removed from the
            // object's admin property.
            Dictionary<Guid, string> removedAdminsToMFiles = adminGuidsInPreviousVersion.Where(x => !adminGuidsInZalnomex.ContainsKey(x.Key) && adminGuidsInCurrentVersion.ContainsKey(x.Key)).Concat(retainedAdminsWithoutUserRole).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

            // Groups new in Zalnomex and unknown to both versions are added to the object. Groups
            // kept in both versions but gone from Zalnomex are removed from it.
            Dictionary<Guid, string> newCompanyGroupsInZalnomex = companyGroupGuidsInZalnomex.Where(x => !companyGroupGuidsInPreviousVersion.ContainsKey(x.Key) && !companyGroupGuidsInCurrentVersion.ContainsKey(x.Key)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            Dictionary<Guid, string> removedCompanyGroupsInZalnomex = companyGroupGuidsInCurrentVersion.Where(x => companyGroupGuidsInPreviousVersion.ContainsKey(x.Key) && !companyGroupGuidsInZalnomex.ContainsKey(x.Key)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            Dictionary<Guid, string> newHubGroupsInZalnomex = hubGroupGuidsInZalnomex.Where(x => !hubGroupGuidsInPreviousVersion.ContainsKey(x.Key) && !hubGroupGuidsInCurrentVersion.ContainsKey(x.Key)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            Dictionary<Guid, string> removedHubGroupsInZalnomex = hubGroupGuidsInCurrentVersion.Where(x => hubGroupGuidsInPreviousVersion.ContainsKey(x.Key) && !hubGroupGuidsInZalnomex.ContainsKey(x.Key)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

            /// Check for rights for adding users or groups
            if (addedUsersToHubInMFiles.Count > 0 || removedUsersFromHubInMFiles.Count > 0 || addedCompanyGroups.Count > 0 || removedCompanyGroups.Count > 0 || removedHubGroups.Count > 0)
            {
                // Membership rights are checked against the resolved hub status, which may be the
                // one just pulled from Zalnomex.
                if (!CurrentUserHasRights(env, ZalnomexOperationType.ModifyHubAccess, out string noAccessZalnomexRole, hubInfo.Identifier, mFilesHubStatus, false))
                {
                    throw new Exception($"{Properties.Resources.ErrorText_NoRightsToAddorRemoveUsersOrGroups}{(!string.IsNullOrWhiteSpace(noAccessZalnomexRole) ? $" ({noAccessZalnomexRole})" : "")}");
                }
            }

            /// Check for admin rights
            if (addedAdminsInMFiles.Count() > 0 || removedAdminsInMFiles.Count() > 0)
            {
                // The admin, designer and manager checks pass only the operation and hub ID,
                // without the resolved status used for the access and logo checks.
                if (!CurrentUserHasRights(env, ZalnomexOperationType.ModifyHubAdmins, out string noAccessZalnomexRole, hubInfo.Identifier))
                {
                    throw new Exception($"{Properties.Resources.ErrorText_NoRightsToSetAdmins}{(!string.IsNullOrWhiteSpace(noAccessZalnomexRole) ? $" ({noAccessZalnomexRole})" : "")}");
                }
            }

            /// Check for hub designer rights
            if (addedHubDesignersInMFiles.Count() > 0 || removedHubDesignersInMFiles.Count() > 0)
            {
                if (!CurrentUserHasRights(env, ZalnomexOperationType.ModifyHubDesigners, out string noAccessZalnomexRole, hubInfo.Identifier))
                {
                    throw new Exception($"{Properties.Resources.ErrorText_NoRightsToChangeHubDesigners}{(!string.IsNullOrWhiteSpace(noAccessZalnomexRole) ? $" ({noAccessZalnomexRole})" : "")}");
                }
            }

            /// Check for usermanager rights
            if (addedUserManagersInMFiles.Count() > 0 || removedUserManagersInMFiles.Count() > 0)
            {
                if (!CurrentUserHasRights(env, ZalnomexOperationType.ModifyUserManagers, out string noAccessZalnomexRole, hubInfo.Identifier))
                {
                    throw new Exception($"{Properties.Resources.ErrorText_NoRightsToChangeUserManagers}{(!string.IsNullOrWhiteSpace(noAccessZalnomexRole) ? $" ({noAccessZalnomexRole})" : "")}");
                }
            }

            // Every newly added role holder is also written back as a user. Anyone gaining admin
            // in Zalnomex also gets designer and user manager entries in M-Files.
            addedUsers = addedUsers.Union(addedHubDesignersInZalnomex).Union(addedUserManagersInZalnomex).Union(addedAdminRoles).Union(addedHubDesignersInMFiles).Union(addedUserManagersInMFiles).Union(addedAdminsInMFiles).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            addedHubDesignersInZalnomex = addedHubDesignersInZalnomex.Union(addedAdminRoles).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            addedUserManagersInZalnomex = addedUserManagersInZalnomex.Union(addedAdminRoles).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

            // Collects everyone leaving the hub or losing admin, in either direction. Current
            // designers and managers in this set then lose those roles on the object. Intersect
            // compares Guid and name together.
            Dictionary<Guid, string> allRemovedUsersAndAdmins = removedUsersFromHubInMFiles.Union(removedUsersFromHub).Union(removedAdminsInMFiles).Union(removedAdminsToMFiles).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            removedHubDesignersInZalnomex = removedHubDesignersInZalnomex.Union(hubDesignersInCurrentVersion.Intersect(allRemovedUsersAndAdmins)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            removedUserManagersInZalnomex = removedUserManagersInZalnomex.Union(userManagersInCurrentVersion.Intersect(allRemovedUsersAndAdmins)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

            // An M-Files edit may not strip manager or designer rights from someone who is still
            // an admin in the current version. Admin rights must be removed first.
            if (adminGuidsInCurrentVersion.Intersect(removedUserManagersInMFiles).Count() != 0)
            {
                throw new Exception(Properties.Resources.ErrorText_CannotRemoveRightsBeforeAdminRights);
            }

            if (adminGuidsInCurrentVersion.Intersect(removedHubDesignersInMFiles).Count() != 0)
            {
                throw new Exception(Properties.Resources.ErrorText_CannotRemoveRightsBeforeAdminRights);
            }

            // Admins held only in Zalnomex, and not being removed by this edit, are protected in
            // the same way.
            Dictionary<Guid, string> adminsOnlyInZalnomex = adminGuidsInZalnomex.Except(adminGuidsInCurrentVersion).Except(removedAdminsInMFiles.Union(removedUsersFromHubInMFiles)).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

            // For example, if A is an admin only in Zalnomex and this edit removes A as user
            // manager, the save stops with the Zalnomex-specific message.
            if (adminsOnlyInZalnomex.Intersect(removedUserManagersInMFiles).Count() != 0)
            {
                throw new Exception(Properties.Resources.ErrorText_CannotRemoveRightsBeforeAdminRights_AdminInZalnomex);
            }

            if (adminsOnlyInZalnomex.Intersect(removedHubDesignersInMFiles).Count() != 0)
            {
                throw new Exception(Properties.Resources.ErrorText_CannotRemoveRightsBeforeAdminRights_AdminInZalnomex);
            }

            // Every current admin not being removed by a write-back gets manager and designer
            // lookups when missing. For example, current admins {A,B}, with B in
            // removedAdminsToMFiles and A already a designer, add A as manager only.
            addedUserManagersInZalnomex = addedUserManagersInZalnomex.Union(adminGuidsInCurrentVersion.Where(userGuid => !removedAdminsToMFiles.ContainsKey(userGuid.Key))).Except(userManagersInCurrentVersion).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            addedHubDesignersInZalnomex = addedHubDesignersInZalnomex.Union(adminGuidsInCurrentVersion.Where(userGuid => !removedAdminsToMFiles.ContainsKey(userGuid.Key))).Except(hubDesignersInCurrentVersion).DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

            // Guid.Empty stands for no parent on either side, and is compared as such below.
            Guid hubParentGuid = Guid.Empty;
            bool hubParentChangedInMFiles = false;

            // The parent is read from Zalnomex whenever the parent property exists, even when
            // nothing changed. That value is always written back to M-Files below.
            if (matchingRule.HubParentProperty != null && objectVersion.TryGetProperty(matchingRule.HubParentProperty, out PropertyValue parentHub))
            {
                // A failed parent read stops the save, even when the parent was not edited.
                hubParentGuid = zalnomexClient.GetHubParent(hubInZalnomex.Name, hubInZalnomex.Id, out var hubParentGuidError);
                if (hubParentGuidError != null)
                {
                    LogApiError(hubParentGuidError, $"Failed to get hub info for hub {hubInZalnomex.Id} when checking if it has a parent hub.");

                    throw new Exception(Properties.Resources.ErrorText_FailedToFindParentInfo);
                }

                var parentHubLookups = objectVersion.GetLookupsFromProperty(matchingRule.HubParentProperty);

                if (parentHubLookups.Count() != 0)
                {
                    // Only the first parent lookup is compared with Zalnomex.
                    Guid? parentHubGuidInMFiles = GetZalnomexId(parentHubLookups.First().ToObjVerEx(env.Vault), out var error);

                    // The flag is set when exactly one side has a parent, or when both have
                    // different parents. For example, an M-Files parent with no Zalnomex parent
                    // sets it. The flag only keeps the method from returning early, since the
                    // Zalnomex parent is written back in any case.
                    if ((parentHubGuidInMFiles == null && hubParentGuid != Guid.Empty) || ((parentHubGuidInMFiles != null && hubParentGuid != Guid.Empty) && parentHubGuidInMFiles != hubParentGuid) || (parentHubGuidInMFiles != null && hubParentGuid == Guid.Empty))
                    {
                        hubParentChangedInMFiles = true;
                    }
                }
                else if (hubParentGuid != Guid.Empty)
                {
                    // An empty parent property while Zalnomex reports a parent also counts as a
                    // difference.
                    hubParentChangedInMFiles = true;
                }
            }

            // If the logo changed in M-Files it is pushed to Zalnomex. Otherwise the Zalnomex logo
            // is pulled back when the bytes differ.
            if (hubConf.HubLogoProperty != null && objectVersion.HasProperty(hubConf.HubLogoProperty))
            {
                byte[] currentHubLogoInZalnomex = new byte[0];
                byte[] hubLogoInMFiles = GetHubLogoInMFiles(env, objectVersion);

                if (changedProperties.HasChanged(hubConf.HubLogoProperty))
                {
                    // Changing the logo needs its own right, checked against the resolved status.
                    if (!CurrentUserHasRights(env, ZalnomexOperationType.ChangeHubLogo, out string noAccessZalnomexRole, hubInfo.Identifier, mFilesHubStatus, false))
                    {
                        throw new Exception($"{Properties.Resources.ErrorText_NoRightsToChangeHubLogo}{(!string.IsNullOrWhiteSpace(noAccessZalnomexRole) ? $" ({noAccessZalnomexRole})" : "")}");
                    }

                    // The bytes are only stored here. UpdateHubImpl sends them through a queued
                    // task.
                    zalnomexUpdateData.HubLogo = hubLogoInMFiles;
                }
                else
                {
                    // This read is done only when the logo was not edited in M-Files.
                    var hubLogo = GetHubLogoInZalnomex(hubInfo.Identifier, out var logoError);
                    if (logoError != null)
                    {
                        // A failed logo read only skips the comparison. The rest of the update
                        // continues.
                        LogApiError(logoError, $"Failed to get logo from Zalnomex for hub {hubInfo}. Skipped logo comparison.");
                    }
                    else if (!hubLogoInMFiles.SequenceEqual(hubLogo))
                    {
                        mFilesUpdateData.HubLogo = hubLogo;
                    }
                }
            }
            else if (hubConf.HubLogoProperty != null && changedProperties.HasChanged(hubConf.HubLogoProperty))
            {
                if (!CurrentUserHasRights(env, ZalnomexOperationType.ChangeHubLogo, out string noAccessZalnomexRole, hubInfo.Identifier, mFilesHubStatus, false))
                {
                    throw new Exception($"{Properties.Resources.ErrorText_NoRightsToChangeHubLogo}{(!string.IsNullOrWhiteSpace(noAccessZalnomexRole) ? $" ({noAccessZalnomexRole})" : "")}");
                }

                zalnomexUpdateData.HubLogo = new byte[0];
            }

            /// ------- Fill the data that should be updated to M-Files ------- ///
            mFilesUpdateData.HubName = (!changedProperties.HasChanged(configuredHubNameProp) && hubInZalnomex.Name != hubNameInMFiles) ? hubInZalnomex.Name : null;
            // Always set, because UpdateHubImpl compares it with the parent lookup and corrects
            // the lookup when needed.
            mFilesUpdateData.HubParent = hubParentGuid;
            // -1 tells UpdateHubImpl to leave the status property alone.
            mFilesUpdateData.HubStatusInt = newHubStatusInZalnomex;
            mFilesUpdateData.NewUsers = addedUsers;
            mFilesUpdateData.NewHubDesigners = addedHubDesignersInZalnomex;
            mFilesUpdateData.NewUserManagers = addedUserManagersInZalnomex;
            mFilesUpdateData.NewAdmins = addedAdminRoles;
            mFilesUpdateData.NewCompanyGroups = newCompanyGroupsInZalnomex;
            mFilesUpdateData.NewHubGroups = newHubGroupsInZalnomex;
            mFilesUpdateData.RemovedUsers = removedUsersFromHub;
            mFilesUpdateData.RemovedHubDesigners = removedHubDesignersInZalnomex;
            mFilesUpdateData.RemovedUserManagers = removedUserManagersInZalnomex;
            mFilesUpdateData.RemovedAdmins = removedAdminsToMFiles;
            mFilesUpdateData.RemovedCompanyGroups = removedCompanyGroupsInZalnomex;
            mFilesUpdateData.RemovedHubGroups = removedHubGroupsInZalnomex;

            /// ------- Fill the data that should be updated to Zalnomex ------- ///
            zalnomexUpdateData.HubName = (changedProperties.HasChanged(configuredHubNameProp) && hubInZalnomex.Name != hubNameInMFiles) ? hubNameInMFiles : null;
            // An empty status means no status call to Zalnomex.
            zalnomexUpdateData.HubStatus = newHubStatus;
            zalnomexUpdateData.NewUsers = addedUsersToHubInMFiles;
            zalnomexUpdateData.NewHubDesigners = addedHubDesignersInMFiles;
            zalnomexUpdateData.NewUserManagers = addedUserManagersInMFiles;
            zalnomexUpdateData.NewAdmins = addedAdminsInMFiles;
            zalnomexUpdateData.NewCompanyGroups = addedCompanyGroups;
            zalnomexUpdateData.RemovedUsers = removedUsersFromHubInMFiles;
            zalnomexUpdateData.RemovedHubDesigners = removedHubDesignersInMFiles;
            zalnomexUpdateData.RemovedUserManagers = removedUserManagersInMFiles;
            zalnomexUpdateData.RemovedAdmins = removedAdminsInMFiles;
            zalnomexUpdateData.RemovedCompanyGroups = removedCompanyGroups;
            zalnomexUpdateData.RemovedHubGroups = removedHubGroups;

            // When nothing differs in either direction, the method returns without calling
            // Zalnomex or writing to the vault.
            if (string.IsNullOrEmpty(mFilesUpdateData.HubName) &&
                string.IsNullOrEmpty(zalnomexUpdateData.HubName) &&
                string.IsNullOrEmpty(zalnomexUpdateData.HubStatus) &&
                mFilesUpdateData.HubStatusInt == -1 &&
                zalnomexUpdateData.NewUsers.Count == 0 &&
                zalnomexUpdateData.RemovedUsers.Count == 0 &&
                zalnomexUpdateData.NewAdmins.Count == 0 &&
                zalnomexUpdateData.RemovedAdmins.Count == 0 &&
                zalnomexUpdateData.NewHubDesigners.Count == 0 &&
                zalnomexUpdateData.RemovedHubDesigners.Count == 0 &&
                zalnomexUpdateData.NewUserManagers.Count == 0 &&
                zalnomexUpdateData.RemovedUserManagers.Count == 0 &&
                zalnomexUpdateData.NewCompanyGroups.Count == 0 &&
                zalnomexUpdateData.RemovedCompanyGroups.Count == 0 &&
                zalnomexUpdateData.RemovedHubGroups.Count == 0 &&
                zalnomexUpdateData.HubLogo == null &&
                mFilesUpdateData.NewUsers.Count == 0 &&
                mFilesUpdateData.RemovedUsers.Count == 0 &&
                mFilesUpdateData.NewAdmins.Count == 0 &&
                mFilesUpdateData.RemovedAdmins.Count == 0 &&
                mFilesUpdateData.NewHubDesigners.Count == 0 &&
                mFilesUpdateData.RemovedHubDesigners.Count == 0 &&
                mFilesUpdateData.NewUserManagers.Count == 0 &&
                mFilesUpdateData.RemovedUserManagers.Count == 0 &&
                mFilesUpdateData.NewCompanyGroups.Count == 0 &&
                mFilesUpdateData.RemovedCompanyGroups.Count == 0 &&
                mFilesUpdateData.NewHubGroups.Count == 0 &&
                mFilesUpdateData.RemovedHubGroups.Count == 0 &&
                mFilesUpdateData.HubLogo == null &&
                !hubParentChangedInMFiles)
            {
                return;
            }

            // The same object is passed as both the version to edit and the original. The
            // unchanged role sets and the member snapshot go along for the Zalnomex access update.
            UpdateHubImpl(env, objectVersion, objectVersion, matchingRule, hubInfo, mFilesUpdateData, zalnomexUpdateData, unchangedUserManagers, unchangedHubDesigners, hubUsers);
        }
    

        /// <summary>
        /// The status item of the hub's status in Zalnomex when it differs from the status of the object; -1 when not.
        /// </summary>
        private int GetNewHubStatusFromZalnomex(Guid hubGuid, ObjVerChanges changedProperties)
        {
            // GetHubStatusFromZalnomex is the source of the Zalnomex value.
            int statusInZalnomex = GetHubStatusFromZalnomex(hubGuid);
            // A missing old version gives -1, so any Zalnomex status other than -1 is then
            // returned.
            int statusInMFiles = changedProperties.OldVersion?.GetLookupID(Configuration.HubConfiguration.HubStatusProperty) ?? -1;
            // For example, Zalnomex 12 and old version 12 give -1, while Zalnomex 13 against old
            // version 12 gives 13.
            return statusInZalnomex != statusInMFiles ? statusInZalnomex : -1;
        }

        /// <summary>
        /// The logo of the hub in Zalnomex; empty when it has none.
        /// </summary>
        private byte[] GetHubLogoInZalnomex(Guid hubGuid, out ErrorResultDTO logoError)
        {
            return zalnomexClient.GetHubLogo(hubGuid, out logoError) ?? new byte[0];
        }

        /// <summary>
        /// Creates in Zalnomex the users and groups that the hub object names but Zalnomex lacks, so that the comparison
        /// that follows finds their IDs: the invited users, or with a higher role the holders of every role, and the
        /// company and hub groups; the groups made are handed back by rule.
        /// </summary>
        private void AutomaticZalnomexObjectCreation(EventHandlerEnvironment env, ObjVerEx hubObject, Guid hubGuid, UserOrGroupRole highestRole, ref Dictionary<CreateOrUpdateUserGroupRule, List<Lookup>> hubGroupLookups, ref Dictionary<CreateOrUpdateUserGroupRule, List<Lookup>> companyGroupLookups)
        {
            // With the plain user role, this stays empty and only direct group users below are
            // created.
            var usersToCreate = new Dictionary<CreateOrUpdateUserRule, List<ObjVerEx>>();
            if (highestRole != UserOrGroupRole.HubOrGroupUser)
            {
                // Each rule's lookups are turned into objects, so users can be created per rule.
                usersToCreate = GetUncreatedHubUserLookups(env, hubObject).ToDictionary(rule => rule.Key, rule => rule.Value.Select(lookup => lookup.ToObjVerEx(env.Vault)).ToList());
            }
            // Direct group users are added whatever the role, into the same per-rule dictionary.
            AddUncreatedDirectGroupUsers(env, hubObject, usersToCreate);
            foreach (var rule in usersToCreate)
            {
                foreach (ObjVerEx userObject in rule.Value.Distinct())
                {
                    // Users are created before groups, and each object gets the invite error
                    // message for its kind.
                    CreateObjectNamedByHub(env, userObject, Properties.Resources.ErrorText_CouldNotCreateUserViaInvite, userEnv => CreateNewUser(userEnv, rule.Key));
                }
            }
            // Both group dictionaries go back to the caller through the ref parameters, replacing
            // what was passed in.
            hubGroupLookups = GetUncreatedUserGroupLookupsOnHubObject(env, hubObject, GroupPropertyToUse.HubGroupForHub);
            companyGroupLookups = GetUncreatedUserGroupLookupsOnHubObject(env, hubObject, GroupPropertyToUse.CompanyGroupForHub);
            foreach (var rule in hubGroupLookups.Concat(companyGroupLookups))
            {
                foreach (Lookup groupLookup in rule.Value)
                {
                    ObjVerEx groupObject = groupLookup.ToObjVerEx(env.Vault);
                    // Each group is created with the rule it was found under.
                    CreateObjectNamedByHub(env, groupObject, Properties.Resources.ErrorText_CouldNotCreateGroupViaInvite, groupEnv => CreateNewGroup(groupEnv, rule.Key));
                }
            }
        }

        /// <summary>
        /// Refuses users added to a hub role who are not in Zalnomex, or who are disabled, or, for a role above hub
        /// user, external.
        /// </summary>
        private void CheckUsersAddedToHubRole(Dictionary<Guid, string> addedUsers, UserOrGroupRole role)
        {
            var missing = new Dictionary<Guid, string>();
            var notAllowed = new Dictionary<Guid, string>();
            // Every user is looked up before anything is thrown, so the message lists all failures
            // of one kind.
            foreach (var user in addedUsers)
            {
                // The lookup error is discarded. Any null result counts as a missing user.
                UserDTO account = zalnomexClient.GetUserInZalnomex(user.Key, out _);
                if (account == null)
                {
                    missing.AddOrUpdate(user.Key, user.Value);
                }
                else if (!account.Enabled || (role != UserOrGroupRole.HubOrGroupUser && !account.Internal))
                {
                    notAllowed.AddOrUpdate(user.Key, user.Value);
                }
            }
            // Missing users are reported before disallowed ones. When both occur, only the missing
            // list is shown.
            if (missing.Count > 0)
            {
                throw new Exception(GetErrorMessageWithList(Properties.Resources.ErrorText_InvalidUserID, missing));
            }
            if (notAllowed.Count > 0)
            {
                throw new Exception(GetErrorMessageWithList(role == UserOrGroupRole.HubOrGroupUser ? Properties.Resources.ErrorText_NoDisabledAsHubUsers : Properties.Resources.ErrorText_NoExternalsOrDisabledInHubRole, notAllowed));
            }
        }

        /// <summary>
        /// Applies the differences of a hub: name, status, logo, people, roles and groups to Zalnomex (the access changes
        /// and the logo as queued tasks), and name, status, parent, role and group lookups and logo onto the object,
        /// which is saved when it changed.
        /// </summary>
        private void UpdateHubImpl(EventHandlerEnvironment env, ObjVerEx objectVersion, ObjVerEx originalObject, CreateOrUpdateHubRule matchingRule, HubInfo hubInfo, HubStateData mFilesUpdateData, HubStateData zalnomexUpdateData,
            Dictionary<Guid, string> unchangedUserManagers, Dictionary<Guid, string> unchangedHubDesigners, ICollection<HubUserDTO> hubUsers)
        {
            HubConfiguration hubConf = Configuration.HubConfiguration;
            ErrorResultDTO error;
            // Zalnomex is updated before the object is touched, in the order name, then status. A
            // failure throws, and the object is not edited or saved.
            if (!string.IsNullOrEmpty(zalnomexUpdateData.HubName) && !zalnomexClient.UpdateNameInZalnomex(hubInfo.Identifier, zalnomexUpdateData.HubName, out error))
            {
                LogApiError(error, $"Failed to rename hub {hubInfo} to {zalnomexUpdateData.HubName}.");
                throw new Exception(Properties.Resources.ErrorText_FailedToSetHubName);
            }
            if (!string.IsNullOrEmpty(zalnomexUpdateData.HubStatus) && !zalnomexClient.UpdateHubStatusInZalnomex(hubInfo.Identifier, zalnomexUpdateData.HubStatus, out error))
            {
                LogApiError(error, $"Failed to set the status {zalnomexUpdateData.HubStatus} of hub {hubInfo}.");
                throw new Exception(Properties.Resources.ErrorText_FailedToSetHubStatus);
            }
            if (zalnomexUpdateData.HubLogo != null)
            {
                // The logo is sent through the task queue rather than directly. The task receives
                // the whole Zalnomex change set and the object's ID.
                TaskManager.AddTask(env.Vault, QueueId, TaskTypeUpdateGeneralHub, new UpdateGeneralHubTaskDirective(hubInfo.Identifier, zalnomexUpdateData, objectVersion.ObjID));
            }
            // The user access call runs only when at least one of the eight user and role sets has
            // entries.
            if (new[] { zalnomexUpdateData.NewUsers, zalnomexUpdateData.RemovedUsers, zalnomexUpdateData.NewHubDesigners, zalnomexUpdateData.RemovedHubDesigners, zalnomexUpdateData.NewUserManagers,
                zalnomexUpdateData.RemovedUserManagers, zalnomexUpdateData.NewAdmins, zalnomexUpdateData.RemovedAdmins }.Any(users => users.Count > 0))
            {
                // The unchanged manager and designer sets computed by UpdateHub go in next to the
                // added and removed sets.
                UpdateHubUserAccess(hubInfo, zalnomexUpdateData.NewUsers, zalnomexUpdateData.RemovedUsers, zalnomexUpdateData.NewHubDesigners, zalnomexUpdateData.RemovedHubDesigners, unchangedHubDesigners,
                    zalnomexUpdateData.NewUserManagers, zalnomexUpdateData.RemovedUserManagers, unchangedUserManagers, zalnomexUpdateData.NewAdmins, zalnomexUpdateData.RemovedAdmins, zalnomexUpdateData.NewOwners, new Dictionary<Guid, string>());
            }
            // Company and hub group removals are sent together in one dictionary.
            var removedGroups = zalnomexUpdateData.RemovedCompanyGroups.Concat(zalnomexUpdateData.RemovedHubGroups).ToDictionary(x => x.Key, x => x.Value);
            if (zalnomexUpdateData.NewCompanyGroups.Count > 0 || removedGroups.Count > 0)
            {
                UpdateHubGroupAccess(hubInfo, zalnomexUpdateData.NewCompanyGroups, removedGroups);
            }

            // Tracks whether any property of the object was edited, so the save at the end runs
            // only when needed.
            bool changed = false;
            // The name is written only when the rule has a name property, even when Zalnomex
            // reported a different name.
            if (!string.IsNullOrEmpty(mFilesUpdateData.HubName) && matchingRule.HubNameProperty != null)
            {
                objectVersion.SetProperty(matchingRule.HubNameProperty, MFDataType.MFDatatypeText, mFilesUpdateData.HubName);
                changed = true;
            }
            if (mFilesUpdateData.HubStatusInt != -1)
            {
                objectVersion.SetProperty(hubConf.HubStatusProperty, MFDataType.MFDatatypeLookup, mFilesUpdateData.HubStatusInt);
                changed = true;
            }
            if (matchingRule.HubParentProperty != null && objectVersion.HasProperty(matchingRule.HubParentProperty))
            {
                // The parent is resolved from its Zalnomex GUID. An empty GUID yields null, and
                // the lookup is then compared with -1 and cleared.
                ObjVerEx parentHub = mFilesUpdateData.HubParent.GetValueOrDefault() == Guid.Empty ? null : GetHubByZalnomexGUID(env.Vault, mFilesUpdateData.HubParent.ToString());
                // The property is rewritten only when the lookup ID differs from the resolved
                // parent's ID.
                if (objectVersion.GetLookupID(matchingRule.HubParentProperty) != (parentHub?.ID ?? -1))
                {
                    objectVersion.SetProperty(matchingRule.HubParentProperty, MFDataType.MFDatatypeLookup, parentHub?.ID);
                    changed = true;
                }
            }
            foreach (var (role, added, removed) in new[]
            {
                (UserOrGroupRole.HubOrGroupUser, mFilesUpdateData.NewUsers, mFilesUpdateData.RemovedUsers),
                (UserOrGroupRole.HubDesigner, mFilesUpdateData.NewHubDesigners, mFilesUpdateData.RemovedHubDesigners),
                (UserOrGroupRole.HubUserManager, mFilesUpdateData.NewUserManagers, mFilesUpdateData.RemovedUserManagers),
                (UserOrGroupRole.HubAdmin, mFilesUpdateData.NewAdmins, mFilesUpdateData.RemovedAdmins)
            })
            {
                // The |= operator on bool evaluates both sides, so the add and remove helpers
                // always run even after an earlier change.
                changed |= AddUsersToRoleLookups(env, objectVersion, role, added.Keys, false);
                changed |= RemoveUsersFromRoleLookups(env, objectVersion, role, removed.Keys);
            }
            foreach (var (propertyToUse, added, removed) in new[]
            {
                (GroupPropertyToUse.CompanyGroupForHub, mFilesUpdateData.NewCompanyGroups, mFilesUpdateData.RemovedCompanyGroups),
                (GroupPropertyToUse.HubGroupForHub, mFilesUpdateData.NewHubGroups, mFilesUpdateData.RemovedHubGroups)
            })
            {
                changed |= AddGroupsToLookups(env, objectVersion, propertyToUse, added.Keys);
                foreach (Guid groupId in removed.Keys)
                {
                    // Removed groups are found by their Zalnomex GUID. A group with no object in
                    // the vault is skipped because of the && short-circuit.
                    ObjVerEx groupObject = GetUserGroupByZalnomexGUID(env.Vault, groupId.ToString(), true);
                    changed |= groupObject != null && RemoveFromLookups(objectVersion, GetGroupProperty(GetMatchingGroupObjectRule(groupObject), propertyToUse), groupObject);
                }
            }
            if (mFilesUpdateData.HubLogo != null)
            {
                // The logo is written straight to the logo object's file. It does not set the
                // changed flag, so it does not cause the hub object to be saved.
                SetHubLogoInMFiles(env, objectVersion, mFilesUpdateData.HubLogo);
            }
            if (changed)
            {
                // Only now are the property edits saved, after every Zalnomex call above has
                // succeeded.
                SavePropertiesAsCurrentUser(env, objectVersion);
            }
            Logger.Info($"Updated hub {hubInfo}.");
        }

        /// <summary>
        /// Writes the logo from Zalnomex into the first file of the hub's logo object.
        /// </summary>
        private void SetHubLogoInMFiles(EventHandlerEnvironment env, ObjVerEx hubObject, byte[] hubLogo)
        {
            // Only the first logo lookup and the first file of that object's version are used.
            Lookup logoLookup = hubObject.GetLookups(Configuration.HubConfiguration.HubLogoProperty).Cast<Lookup>().FirstOrDefault();
            ObjectFile logoFile = logoLookup == null ? null : env.Vault.ObjectOperations.GetObjectVersionAndProperties(logoLookup.ToObjVerEx(env.Vault).ObjVer).VersionData.Files.Cast<ObjectFile>().FirstOrDefault();
            // With no logo file, or empty bytes from Zalnomex, nothing is written.
            if (logoFile == null || hubLogo.Length == 0)
            {
                return;
            }
            using (var tempFile = AutoTempFile.Create())
            {
                // The bytes go through a temporary file, which UploadFile then uses to replace the
                // contents of the existing file ID and version.
                System.IO.File.WriteAllBytes(tempFile.Path, hubLogo);
                env.Vault.ObjectFileOperations.UploadFile(logoFile.ID, logoFile.Version, tempFile.Path);
            }
        }
    }
}

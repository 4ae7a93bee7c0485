using MFilesAPI;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFiles.VAF.Extensions;
using System.Collections.Generic;
using MFiles.VAF.Extensions.Configuration;
using System.Linq;
using Zalnomex.API.Client.DTO;
using Zalnomex.API.Client;
using System;
using Zalnomex.VAF.Configuration;
using Zalnomex.VAF.Utility;
using MFiles.VAF.Configuration.Logging;

namespace Zalnomex.VAF
{
	/// <summary>
	/// A class that represents this Vault application instance in M-Files and serves the main entry point for any other logic.
	/// </summary>
	/// <remarks>
	/// This class is also expected to be used by other code, including Dashboards and such, for accessing the 
	/// application related information should there be a need.
	/// </remarks>
	public partial class VaultApplication
		: ConfigurableVaultApplicationBase<Configuration.AppConfiguration>
	{
		/// <summary>
		/// Pulls one hub's current state from Zalnomex onto its vault object: ID, URL, name,
		/// status, parent, user roles and group lookups. Every step only flags a change, and the
		/// object is saved once at the end, only when some step changed something, so an unchanged
		/// hub gets no new version.
		/// </summary>
		public void UpdateHubWithLatestInformationFromZalnomex(EventHandlerEnvironment env, ObjVerEx currentObject, Guid hubGuid, CreateOrUpdateHubRule matchingRule, bool idMustBeSet, bool urlMustBeSet)
		{
			var vault = env.Vault;
			var hubConfigs = Configuration.HubConfiguration;
			var anyUpdatesMade = false;
			// We know that the Zalnomex ID is missing in this specific case.
			if (idMustBeSet)
			{
				currentObject.SetProperty(Configuration.ZalnomexGlobalSettings.ZalnomexId, MFDataType.MFDatatypeText, hubGuid.ToString());
				anyUpdatesMade = true;
			}

			if (urlMustBeSet)
			{
				SetHubUrl(currentObject, hubGuid);
				anyUpdatesMade = true;
			}

			var updatedHubResourceInfo = this.zalnomexClient.GetHubData(hubGuid, out ErrorResultDTO hubError);
			if (hubError != null)
			{
				LogApiError(hubError, $"Failed to get information for hub {hubGuid} from M-Files Zalnomex.");
				throw new Exception(Properties.Resources.ErrorText_FailedToGetHubData);
			}

			// Set the name of the Hub, if the hub has a name property configured.
			var nameNeedsUpdate = true;
			var hubName = updatedHubResourceInfo.Name;
			if (matchingRule.HubNameProperty != null)
			{
				// The name is rewritten only when the property is missing or its text differs from
				// the Zalnomex name. With no name property configured the step is skipped.
				if (currentObject.TryGetProperty(matchingRule.HubNameProperty, out PropertyValue namePropertyValue) &&
					(namePropertyValue.GetValueAsLocalizedText() == hubName))
				{
					nameNeedsUpdate = false;
				}
			}
			else
			{
				nameNeedsUpdate = false;
			}
			if (nameNeedsUpdate)
			{
				currentObject.SetProperty(matchingRule.HubNameProperty,
										  MFDataType.MFDatatypeText,
										  hubName);
				anyUpdatesMade = true;
			}

			// Set the template type selector to NULL, since there is no way of finding this information
			MFIdentifier templateProp = hubConfigs.HubTemplateSelectorProperty;
			if (templateProp != null &&
				currentObject.HasProperty(templateProp) &&
				currentObject.TryGetProperty(templateProp, out PropertyValue typeProp) &&
				!string.IsNullOrEmpty(typeProp.GetValueAsLocalizedText()))
			{
				// The null value must use the property definition's data type, single or
				// multi-select lookup, to match how it is defined.
				if (vault.PropertyDefOperations.GetPropertyDef((int)templateProp).DataType == MFDataType.MFDatatypeLookup)
				{
					typeProp.TypedValue.SetValueToNULL(MFDataType.MFDatatypeLookup);
				}
				else
				{
					typeProp.TypedValue.SetValueToNULL(MFDataType.MFDatatypeMultiSelectLookup);
				}
				anyUpdatesMade = true;
			}

			// Set the hub status, if the hub has a hub status property configured.
			var statusNeedsUpdate = true;
			var currentHubStatus = GetHubStatusFromZalnomex(hubGuid);
			if (hubConfigs.HubStatusProperty != null)
			{
				// Status is compared by lookup ID, so setting the same value again does not count
				// as a change.
				if (currentObject.TryGetProperty(hubConfigs.HubStatusProperty, out PropertyValue hubStatusPropertyValue) &&
					(hubStatusPropertyValue.TypedValue.GetLookupID() == currentHubStatus))
				{
					statusNeedsUpdate = false;
				}
			}
			else
			{
				statusNeedsUpdate = false;
			}
			if (statusNeedsUpdate)
			{
				currentObject.SetProperty(hubConfigs.HubStatusProperty,
										  MFDataType.MFDatatypeLookup,
										  currentHubStatus);
				anyUpdatesMade = true;
			}

			// Set the information about the parent hub, if we can find it
			if (matchingRule.HubParentProperty != null)
			{
				// The parent is checked only when the property is already present on the object.
				// It is never added to an object that lacks it.
				if (currentObject.TryGetProperty(matchingRule.HubParentProperty, out PropertyValue parentProperty))
				{
					var parentHubGuid = zalnomexClient.GetHubParent(updatedHubResourceInfo.Name, updatedHubResourceInfo.Id, out ErrorResultDTO parentError);
					if (parentError != null)
					{
						LogApiError(parentError, $"Failed to get hub info for hub {updatedHubResourceInfo.Id} when checking if it has a parent hub.");
						// A failed parent query stops the whole update, as the hub and user queries do.
						throw new Exception(Properties.Resources.ErrorText_FailedToFindParentInfo);
					}
					ObjVerEx parentHub = null;
					// Guid.Empty from GetHubParent is treated as having no parent, so no vault
					// lookup is attempted.
					if (parentHubGuid != Guid.Empty)
					{
						parentHub = GetHubByZalnomexGUID(vault, parentHubGuid.ToString());
					}
					if (parentHub != null)
					{
						var existingParentHubLookupsOnHub = currentObject.GetLookupsFromProperty(matchingRule.HubParentProperty);
						if (existingParentHubLookupsOnHub.Count() != 0)
						{
							var objInfo = existingParentHubLookupsOnHub.First().ToObjVerEx(vault);
							if (objInfo != null)
							{
								var currentParentHubGuid = GetZalnomexId(objInfo, out ZalnomexIdFailure zalnomexIdFailure);
								// The parent is rewritten when the linked parent has no readable
								// Zalnomex ID or a different one. A matching ID leaves the lookup
								// as it is.
								if (!currentParentHubGuid.HasValue || (currentParentHubGuid != parentHubGuid))
								{
									currentObject.SetLookup(matchingRule.HubParentProperty, new MFIdentifier(parentHub.ID.ToString()));
									anyUpdatesMade = true;
								}
							}
						}
						else
						{
							currentObject.SetLookup(matchingRule.HubParentProperty, new MFIdentifier(parentHub.ID.ToString()));
							anyUpdatesMade = true;
						}
					}
					else if (parentProperty.TypedValue.GetValueAsLookups().Count > 0)
					{
						parentProperty.TypedValue.SetValueToNULL(MFDataType.MFDatatypeLookup);
						anyUpdatesMade = true;
					}
				}
			}

			// Find internal/external users and room admins in the hub and add accordingly.
			var hubUsers = this.zalnomexClient.GetHubUsers(hubGuid, out ErrorResultDTO userError);
			if (userError != null)
			{
				LogApiError(userError, $"Failed to get hub users from Zalnomex for hub {hubGuid}" +
									  $" when trying to get users and their roles upon creating an object for an existing hub.");
				throw new Exception(Properties.Resources.ErrorText_FailedToGetHubUsers);
			}
			// Only enabled entries count. Members are kinds "InternalUser" and "ExternalUser", so
			// group entries land in groupsInHub instead.
			var memberUsers = hubUsers
								.Where(x => x.Enabled == true &&
											(x.Kind == "InternalUser" || x.Kind == "ExternalUser"))
								.Select(x => x.Id).ToList();
			// Room owners count as admins, and admins and owners are also placed in the user
			// manager and designer lists below. Everyone with elevated rights appears in each
			// elevated role.
			var hubAdmins = hubUsers
								.Where(x => x.Enabled == true &&
											(x.RoomAdmin || x.RoomOwner))
								.Select(x => x.Id).ToList();
			var hubUserManagers = hubUsers
									.Where(x => x.Enabled == true &&
											(x.RoomRoles.Contains("UserManager") || x.RoomAdmin || x.RoomOwner))
									.Select(x => x.Id).ToList();
			var hubDesigners = hubUsers
									.Where(x => x.Enabled == true &&
											(x.RoomRoles.Contains("Designer") || x.RoomAdmin || x.RoomOwner))
									.Select(x => x.Id).ToList();
			var groupsInHub = hubUsers
									.Where(x => x.Enabled == true &&
											x.Kind == "Group")
									.Select(x => x.Id).ToList();

			// Fetch groups where the entire group has access to the hub
			var groupsInZalnomexInObjectGroup = ImportHubGroupsOfHub(vault, currentObject, hubGuid);

			// Update the properties of the object based on the hub members in zalnomex.
			anyUpdatesMade |= ClearUserLookups(currentObject, UserOrGroupRole.HubOrGroupUser);
			anyUpdatesMade |= ClearUserLookups(currentObject, UserOrGroupRole.HubAdmin);
			anyUpdatesMade |= ClearUserLookups(currentObject, UserOrGroupRole.HubUserManager);
			anyUpdatesMade |= ClearUserLookups(currentObject, UserOrGroupRole.HubDesigner);
			anyUpdatesMade |= ClearGroupLookups(currentObject, GroupPropertyToUse.CompanyGroupForHub);
			anyUpdatesMade |= ClearGroupLookups(currentObject, GroupPropertyToUse.HubGroupForHub);

			// Role lists are filled only after all role lookups were cleared above, so users who
			// lost a role in Zalnomex drop off the object. Running these adds before the clears
			// would empty the properties.
			anyUpdatesMade |= AddUsersToRoleLookups(env, currentObject, UserOrGroupRole.HubOrGroupUser, memberUsers, true);
			anyUpdatesMade |= AddUsersToRoleLookups(env, currentObject, UserOrGroupRole.HubAdmin, hubAdmins, true);
			anyUpdatesMade |= AddUsersToRoleLookups(env, currentObject, UserOrGroupRole.HubUserManager, hubUserManagers, true);
			anyUpdatesMade |= AddUsersToRoleLookups(env, currentObject, UserOrGroupRole.HubDesigner, hubDesigners, true);
			anyUpdatesMade |= AddGroupsToLookups(env, currentObject, GroupPropertyToUse.CompanyGroupForHub, groupsInHub);
			anyUpdatesMade |= AddGroupsToLookups(env, currentObject, GroupPropertyToUse.HubGroupForHub, groupsInZalnomexInObjectGroup);

			// Save the properties if any updates were made
			if (anyUpdatesMade)
			{
				// The changes are saved first, and the version comment then goes on the saved
				// version through the vault API.
				SavePropertiesAsCurrentUser(env, currentObject);
				AddCommentFoundHubInZalnomexInHubUpdate(vault, currentObject);
			}
		}

		/// <summary>
		/// Sets the class-assignment comment on the current version to the hub-sync text and
		/// returns the resulting version for the save that follows.
		/// </summary>
		private ObjectVersionAndProperties AddCommentFoundHubInZalnomexInHubUpdate(MFilesAPI.Vault vault, ObjVerEx currentObject)
		{
			PropertyValue commentPropOnVersion = new PropertyValueClass();
			commentPropOnVersion.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClassAssignmentComment;
			commentPropOnVersion.Value.SetValue(MFDataType.MFDatatypeMultiLineText, string.Format(Properties.Resources.CommentText_HubFoundAndSyncedFromZalnomex));

			ObjectVersionAndProperties objectVersionAndProperties =
					vault.ObjectPropertyOperations.SetVersionComment(currentObject.ObjVer, commentPropOnVersion);
			Logger.Info($"{commentPropOnVersion}");
			return objectVersionAndProperties;
		}

		/// <summary>
		/// Same as the hub comment, using the user-sync text.
		/// </summary>
		private ObjectVersionAndProperties AddCommentFoundUserInZalnomexInUserUpdate(MFilesAPI.Vault vault, ObjVerEx currentObject)
		{
			PropertyValue commentPropOnVersion = new PropertyValueClass();
			commentPropOnVersion.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClassAssignmentComment;
			commentPropOnVersion.Value.SetValue(MFDataType.MFDatatypeMultiLineText, string.Format(Properties.Resources.CommentText_UserFoundAndSyncedFromZalnomex));

			ObjectVersionAndProperties objectVersionAndProperties =
					vault.ObjectPropertyOperations.SetVersionComment(currentObject.ObjVer, commentPropOnVersion);
			Logger.Info($"{commentPropOnVersion}");
			return objectVersionAndProperties;
		}

		/// <summary>
		/// Same as the hub comment, using the group-sync text.
		/// </summary>
		private ObjectVersionAndProperties AddCommentFoundGroupInZalnomexInGroupUpdate(MFilesAPI.Vault vault, ObjVerEx currentObject)
		{
			PropertyValue commentPropOnVersion = new PropertyValueClass();
			commentPropOnVersion.PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClassAssignmentComment;
			commentPropOnVersion.Value.SetValue(MFDataType.MFDatatypeMultiLineText, string.Format(Properties.Resources.CommentText_GroupFoundAndSyncedFromZalnomex));

			ObjectVersionAndProperties objectVersionAndProperties =
					vault.ObjectPropertyOperations.SetVersionComment(currentObject.ObjVer, commentPropOnVersion);
			Logger.Info($"{commentPropOnVersion}");
			return objectVersionAndProperties;
		}

		/// <summary>
		/// Copies only the fields flagged in userAccountUpdate. For phone, internal status,
		/// enabled, activity and language, the property must also already exist on the object, or
		/// the field is skipped even when flagged.
		/// </summary>
		public void UpdateUserWithLatestInformationFromZalnomex(EventHandlerEnvironment env, ObjVerEx currentObject, UserDTO userInZalnomex, UserUpdate userAccountUpdate)
		{
			var anyUpdatesMade = false;

			// Get resource info from
			var userResourceConfigs = this.Configuration.HubUserConfiguration;

			if (userResourceConfigs.EmailAddressProperty != null && userAccountUpdate.HasFlag(UserUpdate.Email))
			{
				currentObject.SetProperty(userResourceConfigs.EmailAddressProperty,
										  MFDataType.MFDatatypeText,
										  userInZalnomex.Email);
				anyUpdatesMade = true;
			}

			if (userResourceConfigs.FirstNameProperty != null && userAccountUpdate.HasFlag(UserUpdate.FirstName))
			{
				currentObject.SetProperty(userResourceConfigs.FirstNameProperty,
										  MFDataType.MFDatatypeText,
										  userInZalnomex.FirstName);
				anyUpdatesMade = true;
			}

			if (userResourceConfigs.LastNameProperty != null && userAccountUpdate.HasFlag(UserUpdate.LastName))
			{
				currentObject.SetProperty(userResourceConfigs.LastNameProperty,
										  MFDataType.MFDatatypeText,
										  userInZalnomex.LastName);
				anyUpdatesMade = true;
			}

			if (userResourceConfigs.PhoneProperty != null &&
				currentObject.TryGetProperty(userResourceConfigs.PhoneProperty, out PropertyValue phoneProperty) &&
				userAccountUpdate.HasFlag(UserUpdate.Phone))
			{
				currentObject.SetProperty(userResourceConfigs.PhoneProperty,
										  MFDataType.MFDatatypeText,
										  userInZalnomex.Phone);
				anyUpdatesMade = true;
			}

			if (userResourceConfigs.InternalStatus != null &&
				currentObject.TryGetProperty(userResourceConfigs.InternalStatus, out PropertyValue internalProperty) &&
				userAccountUpdate.HasFlag(UserUpdate.Internal))
			{
				currentObject.SetProperty(userResourceConfigs.InternalStatus,
										  MFDataType.MFDatatypeBoolean,
										  userInZalnomex.Internal);
				anyUpdatesMade = true;
			}

			var matchingRule = GetMatchingUserObjectRule(currentObject);
			// The enabled flag is taken from the matching user rule rather than the global user
			// config. With no matching rule, the step is skipped.
			if (matchingRule != null && (matchingRule.UserEnabledProperty != null &&
				currentObject.TryGetProperty(matchingRule.UserEnabledProperty, out PropertyValue enabledProperty) &&
				userAccountUpdate.HasFlag(UserUpdate.Activity)))
			{
				currentObject.SetProperty(matchingRule.UserEnabledProperty,
										  MFDataType.MFDatatypeBoolean,
										  userInZalnomex.Enabled);
				anyUpdatesMade = true;
			}

			// Activity status needs both the status configuration and the activity property. It is
			// written through the lookup helper rather than directly.
			if (userResourceConfigs.UserStatusConfiguration != null && userResourceConfigs.ActivityStatus != null &&
				currentObject.TryGetProperty(userResourceConfigs.ActivityStatus, out PropertyValue activityProperty) &&
				userAccountUpdate.HasFlag(UserUpdate.Activity))
			{
				ZalnomexActivityStatus userAccountActivityStatusInZalnomex = GetUserActivityStatusInZalnomex(userInZalnomex);
				SetActivityLookupProperty(env.Vault, currentObject, userAccountActivityStatusInZalnomex);
				anyUpdatesMade = true;
			}

			// Update the language property
			if (userResourceConfigs.ProfileLanguage != null &&
				currentObject.TryGetProperty(userResourceConfigs.ProfileLanguage, out PropertyValue languageProperty) &&
				userAccountUpdate.HasFlag(UserUpdate.Language))
			{
				var updatedLanguage = GetUpdatedLanguageProperty(env.Vault, userInZalnomex.Locale);
				currentObject.SetProperty(updatedLanguage);
				anyUpdatesMade = true;
			}

			// Save the properties of the object if any updates were made.
			if (anyUpdatesMade)
			{
				SavePropertiesAsCurrentUser(env, currentObject);
			}
		}

		/// <summary>
		/// Refreshes a group's name and description. When importing, it also links the group's hub
		/// and replaces its members. A failed Zalnomex read throws, so nothing is saved.
		/// </summary>
		public void UpdateGroupWithLatestInformationFromZalnomex(EventHandlerEnvironment env, ObjVerEx currentObject, Guid groupId, bool importing, CreateOrUpdateUserGroupRule matchingRule)
		{
			var groupInfoInZalnomex = this.zalnomexClient.GetGroupInZalnomex(groupId, out ErrorResultDTO getGroupError);
			if (getGroupError != null)
			{
				LogApiError(getGroupError, $"Failed to get information for group {groupId} from M-Files Zalnomex.");
				throw new Exception(string.Format(Properties.Resources.ErrorText_GroupNotExisting, groupId));
			}

			var nameOfGroupInZalnomex = groupInfoInZalnomex.Name;
			var descriptionOfGroup = groupInfoInZalnomex.Description;
			var anyUpdatesMade = false;

			// A hub ID on the group marks it as a hub group, whose title carries the hub ID.
			// Otherwise it is a company group titled with the plain Zalnomex name.
			var hubId = GetHubIdOfGroup(env.Vault, currentObject, matchingRule);

			// Check if the group is a group for a hub or a company group
			if (hubId != null)
			{
				// We found that an existing hub ID was on the group object and we will modify the name to contain the hub id as well.
				var modifiedGroupName = GetModifiedGroupName(nameOfGroupInZalnomex, hubId.Value);

				if (currentObject.Title != modifiedGroupName)
				{
					// We need to update the name of the object
					var targetNameProperty = GetNameProperty(env.Vault, currentObject.Class);
					// The title is written through the class's name property, since the title
					// itself is derived from that property.
					currentObject.SetProperty(targetNameProperty.ID, targetNameProperty.DataType, modifiedGroupName);
					anyUpdatesMade = true;
				}
			}
			else if (currentObject.Title != nameOfGroupInZalnomex)
			{
				// We found no hub ID on the group or in the current name of the group, the result here is a company group
				var targetNameProperty = GetNameProperty(env.Vault, currentObject.Class);
				currentObject.SetProperty(targetNameProperty.ID, targetNameProperty.DataType, nameOfGroupInZalnomex);
				anyUpdatesMade = true;
			}

			// Update the group description if applicable
			if (Configuration.HubGroupConfiguration.GroupDescriptionProperty != null &&
				currentObject.TryGetProperty(Configuration.HubGroupConfiguration.GroupDescriptionProperty, out PropertyValue personGroupDescriptionProperty) &&
				personGroupDescriptionProperty.GetValueAsLocalizedText() != descriptionOfGroup)
			{
				currentObject.SetProperty(Configuration.HubGroupConfiguration.GroupDescriptionProperty, MFDataType.MFDatatypeText, descriptionOfGroup);
				anyUpdatesMade = true;
			}

			// The below is for importing new objects only.
			if (importing)
			{
				// Add the room id to the hub lookup if we have a room id and if we've selected a property for it.
				if (groupInfoInZalnomex.RoomId != Guid.Empty)
				{
					if (matchingRule.HubSelectorForHubGroup == null)
					{
						throw new Exception(Properties.Resources.ErrorText_NoHubSelectorInMatchingGroupRule);
					}

					var currentObjectInVault = GetHubByZalnomexGUID(env.Vault, groupInfoInZalnomex.RoomId.ToString());
					if (currentObjectInVault == null)
					{
						throw new Exception(Properties.Resources.ErrorText_NoHubObjectMatchingHubGroup);
					}

					// The selector property must point at the value list of the hub's object type.
					// A mismatch throws rather than storing a lookup of the wrong type.
					if (env.Vault.PropertyDefOperations.GetPropertyDef(matchingRule.HubSelectorForHubGroup.ID).ValueList != currentObjectInVault.Type)
					{
						throw new Exception(Properties.Resources.ErrorText_HubObjectTypeDoesNotMatchHubGroup);
					}
					currentObject.AddLookup(matchingRule.HubSelectorForHubGroup, new MFIdentifier(currentObjectInVault.ID.ToString()));
					anyUpdatesMade = true;
				}

				// Update all of the members of the group, plus add the group to all of the members.
				// If no values are set, the group will always be empty. And there is no way of fetching it later!
				var newUsersInGroup = groupInfoInZalnomex.Members.Where(x => x.ID != Guid.Empty && x.Kind == "User")
																						.Select(x => x.ID).ToList();
				anyUpdatesMade |= ClearUserLookups(currentObject, UserOrGroupRole.HubOrGroupUser);
				anyUpdatesMade |= AddUsersToRoleLookups(env, currentObject, UserOrGroupRole.HubOrGroupUser, newUsersInGroup, importing: false);

				// Find the users and update their group memberships as well into this group, adding the necessary group identifier to make M-Files not mess it up later.
				AddGroupToUsersLookups(env, currentObject, newUsersInGroup, importing: false);
			}

			if (anyUpdatesMade)
			{
				SavePropertiesAsCurrentUser(env, currentObject);
			}
		}


		/// <summary>
		/// Maps each hub object in the vault to its Zalnomex ID and matching rule. Hubs without a
		/// readable ID are left out. The rule may be null when none matches.
		/// </summary>
		public Dictionary<ObjVerEx, Tuple<Guid, CreateOrUpdateHubRule>> GetHubObjects(MFilesAPI.Vault vault)
		{
			var hubMatchingDict = new Dictionary<ObjVerEx, Tuple<Guid, CreateOrUpdateHubRule>>();
			foreach (var hub in GetHubsInVault(vault))
			{
				var hubRule = GetMatchingHubObjectRule(hub);
				var hubGuid = GetZalnomexId(hub, out ZalnomexIdFailure hubIdFailure);
				if (hubGuid != null)
				{
					hubMatchingDict.AddOrUpdate(hub, new Tuple<Guid, CreateOrUpdateHubRule>(hubGuid.Value, hubRule));
				}
			}
			return hubMatchingDict;
		}

		/// <summary>
		/// Same mapping for user objects. Users without a readable Zalnomex ID are omitted.
		/// </summary>
		public Dictionary<ObjVerEx, Tuple<Guid, CreateOrUpdateUserRule>> GetUserObjects(MFilesAPI.Vault vault)
		{
			var userMatchingDict = new Dictionary<ObjVerEx, Tuple<Guid, CreateOrUpdateUserRule>>();
			foreach (var user in GetUsersInVault(vault))
			{
				var userRule = GetMatchingUserObjectRule(user);
				var userGuid = GetZalnomexId(user, out ZalnomexIdFailure userIdFailure);
				if (userGuid != null)
				{
					userMatchingDict.AddOrUpdate(user, new Tuple<Guid, CreateOrUpdateUserRule>(userGuid.Value, userRule));
				}
			}
			return userMatchingDict;
		}

		/// <summary>
		/// Same mapping for group objects. Groups without a readable Zalnomex ID are omitted.
		/// </summary>
		public Dictionary<ObjVerEx, Tuple<Guid, CreateOrUpdateUserGroupRule>> GetGroupObjects(MFilesAPI.Vault vault)
		{
			var groupMatchingDict = new Dictionary<ObjVerEx, Tuple<Guid, CreateOrUpdateUserGroupRule>>();
			foreach (var group in GetGroupsInVault(vault))
			{
				var groupRule = GetMatchingGroupObjectRule(group);
				var groupGuid = GetZalnomexId(group, out ZalnomexIdFailure groupIdFailure);
				if (groupGuid != null)
				{
					groupMatchingDict.AddOrUpdate(group, new Tuple<Guid, CreateOrUpdateUserGroupRule>(groupGuid.Value, groupRule));
				}
			}
			return groupMatchingDict;
		}
	

		/// <summary>
		/// Pulls every hub, user and group object that has a Zalnomex ID from Zalnomex, and records what was synced in
		/// the vault's storage. One object that fails is logged and kept with the task errors, and the others go on; a
		/// sync that is still running elsewhere is not started again.
		/// </summary>
		public void SyncItems(Vault vault)
		{
			var storage = new StorageManager(vault);
			if (storage.SyncOngoing)
			{
				return;
			}
			storage.SyncOngoing = true;
			try
			{
				Logger.Info(Properties.Resources.Sync_Log_Started);
				var env = new EventHandlerEnvironment { Vault = vault };
				void Sync(ObjVerEx obj, Action pull)
				{
					try
					{
						env.ObjVerEx = obj;
						pull();
						Logger.Info(string.Format(Properties.Resources.Sync_Log_EditedObject, obj.Title));
					}
					catch (Exception ex)
					{
						string message = string.Format(Properties.Resources.Sync_ErrorUpdatingObject, obj.Title, ex.Message);
						Logger.Error(message);
						storage.AddErrorInNvs(new TaskError { TaskTypeName = TaskTypeSyncItems, Timestamp = DateTime.UtcNow, ErrorMessage = message });
					}
				}

				var hubs = GetHubObjects(vault);
				Logger.Info(hubs.Count == 0 ? Properties.Resources.Sync_Log_NoHubObjects : string.Format(Properties.Resources.Sync_Log_Hubs, hubs.Count));
				var syncedHubs = new List<Hub>();
				foreach (var hub in hubs)
				{
					Sync(hub.Key, () =>
					{
						bool urlMustBeSet = Configuration.HubConfiguration.HubUrlProperty != null && hub.Key.GetPropertyText(Configuration.HubConfiguration.HubUrlProperty) != GetZalnomexRoomUrl(hub.Value.Item1);
						UpdateHubWithLatestInformationFromZalnomex(env, hub.Key, hub.Value.Item1, hub.Value.Item2, false, urlMustBeSet);
						var hubUsers = zalnomexClient.GetHubUsers(hub.Value.Item1, out _) ?? new List<HubUserDTO>();
						syncedHubs.Add(new Hub
						{
							ObjectTypeID = hub.Key.Type, ObjectID = hub.Key.ID, ZalnomexID = hub.Value.Item1,
							HubUsers = hubUsers.Where(x => x.Kind != "Group" && x.Kind != "HubGroup").Select(x => x.Id).ToList(),
							HubAdminUsers = hubUsers.Where(x => x.RoomAdmin || x.RoomOwner).Select(x => x.Id).ToList(),
							HubGroups = hubUsers.Where(x => x.Kind == "Group" || x.Kind == "HubGroup").Select(x => x.Id).ToList()
						});
					});
				}
				storage.Hubs = syncedHubs;

				var users = GetUserObjects(vault);
				Logger.Info(users.Count == 0 ? Properties.Resources.Sync_Log_NoUserObjects : string.Format(Properties.Resources.Sync_Log_Users, users.Count));
				var syncedUsers = new List<User>();
				foreach (var user in users)
				{
					Sync(user.Key, () =>
					{
						UserDTO userInZalnomex = zalnomexClient.GetUserInZalnomex(user.Value.Item1, out ErrorResultDTO userError);
						if (userError != null)
						{
							LogApiError(userError, $"Failed to get user {user.Value.Item1} from Zalnomex.");
							throw new Exception(Properties.Resources.ErrorText_FailedToGetUser);
						}
						UserUpdate changes = GetUserUpdate(user.Key, userInZalnomex, user.Value.Item2);
						if (changes != UserUpdate.Nothing)
						{
							UpdateUserWithLatestInformationFromZalnomex(env, user.Key, userInZalnomex, changes);
						}
						syncedUsers.Add(new User { ObjectTypeID = user.Key.Type, ObjectID = user.Key.ID, ZalnomexID = user.Value.Item1, Email = userInZalnomex.Email, IsInternal = userInZalnomex.Internal });
					});
				}
				storage.Users = syncedUsers;

				var groups = GetGroupObjects(vault);
				Logger.Info(groups.Count == 0 ? Properties.Resources.Sync_Log_NoGroupObjects : string.Format(Properties.Resources.Sync_Log_Groups, groups.Count));
				var syncedGroups = new List<Group>();
				foreach (var group in groups)
				{
					Sync(group.Key, () =>
					{
						UpdateGroupWithLatestInformationFromZalnomex(env, group.Key, group.Value.Item1, true, group.Value.Item2);
						var members = zalnomexClient.GetGroupInZalnomex(group.Value.Item1, out _)?.Members ?? new List<GroupMemberDTO>();
						syncedGroups.Add(new Group { ObjectTypeID = group.Key.Type, ObjectID = group.Key.ID, ZalnomexID = group.Value.Item1, MemberUsers = members.Where(x => x.Kind == "User").Select(x => x.ID).ToList() });
					});
				}
				storage.Groups = syncedGroups;
				Logger.Info(Properties.Resources.Sync_Log_Completed);
			}
			catch (Exception ex)
			{
				Logger.Error(string.Format(Properties.Resources.Sync_Log_Failed, ex.Message));
				throw;
			}
			finally
			{
				storage.SyncOngoing = false;
			}
		}

		/// <summary>
		/// The fields of a user object that differ from its Zalnomex account.
		/// </summary>
		private UserUpdate GetUserUpdate(ObjVerEx userObject, UserDTO userInZalnomex, CreateOrUpdateUserRule matchingRule)
		{
			var userConfiguration = Configuration.HubUserConfiguration;
			UserUpdate changes = UserUpdate.Nothing;
			void Compare(MFIdentifier property, string valueInZalnomex, UserUpdate flag)
			{
				if (property != null && userObject.GetPropertyText(property) != (valueInZalnomex ?? ""))
				{
					changes |= flag;
				}
			}
			Compare(userConfiguration.EmailAddressProperty, userInZalnomex.Email, UserUpdate.Email);
			Compare(userConfiguration.FirstNameProperty, userInZalnomex.FirstName, UserUpdate.FirstName);
			Compare(userConfiguration.LastNameProperty, userInZalnomex.LastName, UserUpdate.LastName);
			Compare(userConfiguration.PhoneProperty, userInZalnomex.Phone, UserUpdate.Phone);
			if (userConfiguration.InternalStatus != null && userObject.HasValue(userConfiguration.InternalStatus) &&
				userObject.GetProperty(userConfiguration.InternalStatus).GetValue<bool>() != userInZalnomex.Internal)
			{
				changes |= UserUpdate.Internal;
			}
			if ((matchingRule?.UserEnabledProperty != null && userObject.HasValue(matchingRule.UserEnabledProperty) &&
					userObject.GetProperty(matchingRule.UserEnabledProperty).GetValue<bool>() != userInZalnomex.Enabled) ||
				(userConfiguration.UserStatusConfiguration != null && userConfiguration.ActivityStatus != null &&
					GetUserActivityStatusFromLookup(userObject) != GetUserActivityStatusInZalnomex(userInZalnomex)))
			{
				changes |= UserUpdate.Activity;
			}
			if (userConfiguration.ProfileLanguage != null && userInZalnomex.Locale != null &&
				(!userObject.HasValue(userConfiguration.ProfileLanguage) || GetUpdatedLanguageProperty(userObject.Vault, userInZalnomex.Locale).TypedValue.GetLookupID() != userObject.GetLookupID(userConfiguration.ProfileLanguage)))
			{
				changes |= UserUpdate.Language;
			}
			return changes;
		}
	}
}

using MFiles.VAF.AppTasks;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using MFilesAPI;
using Zalnomex.API.Client;
using Zalnomex.API.Client.DTO;
using Zalnomex.VAF.Configuration;
using Zalnomex.VAF.Properties;
using Zalnomex.VAF.Utility;
using Zalnomex.VAF.Classes.Model;
using MFiles.VAF.Configuration.JsonAdaptor;
using System.IO;

namespace Zalnomex.VAF
{
	/// <summary>
	/// A class to describe the overall Vault application.
	/// </summary>
	public partial class VaultApplication : ConfigurableVaultApplicationBase<AppConfiguration>
	{
		/// <summary>
		/// For each user rule, collects the admin, designer, manager and invited-user lookups that
		/// have no portal ID yet, meaning an empty GUID. Every configured rule gets an entry, even
		/// when its list is empty.
		/// </summary>
		private Dictionary<CreateOrUpdateUserRule, List<Lookup>> GetUncreatedHubUserLookups(EventHandlerEnvironment env, ObjVerEx currentObject)
		{
			Dictionary<CreateOrUpdateUserRule, List<Lookup>> uncreatedUsers = new Dictionary<CreateOrUpdateUserRule, List<Lookup>>();

			if (Configuration.HubUserConfiguration.CreateOrUpdateRules != null)
			{
				foreach (CreateOrUpdateUserRule userRule in Configuration.HubUserConfiguration.CreateOrUpdateRules)
				{
					if (!uncreatedUsers.TryGetValue(userRule, out List<Lookup> uncreatedLookupsPerRule))
					{
						uncreatedLookupsPerRule = new List<Lookup>();
						uncreatedUsers.AddOrUpdate(userRule, uncreatedLookupsPerRule);
					}


					if (userRule.HubAdminProperty != null)
					{
						foreach (Lookup hubAdmin in currentObject.GetLookups(userRule.HubAdminProperty).Cast<Lookup>() ?? Array.Empty<Lookup>())
						{
							if (GetZalnomexIdFromLookup(env.Vault, hubAdmin).Equals(Guid.Empty))
							{
								uncreatedLookupsPerRule.Add(hubAdmin);
							}
						}
					}

					if (userRule.HubDesignersProperty != null)
					{
						foreach (Lookup hubDesigner in currentObject.GetLookups(userRule.HubDesignersProperty).Cast<Lookup>() ?? Array.Empty<Lookup>())
						{
							if (GetZalnomexIdFromLookup(env.Vault, hubDesigner).Equals(Guid.Empty))
							{
								uncreatedLookupsPerRule.Add(hubDesigner);
							}
						}
					}

					if (userRule.UserManagersProperty != null)
					{
						foreach (Lookup hubManager in currentObject.GetLookups(userRule.UserManagersProperty).Cast<Lookup>() ?? Array.Empty<Lookup>())
						{
							if (GetZalnomexIdFromLookup(env.Vault, hubManager).Equals(Guid.Empty))
							{
								uncreatedLookupsPerRule.Add(hubManager);
							}
						}
					}

					if (userRule.HubInvitedUsersProperty != null)
					{
						foreach (Lookup hubInvitedUser in currentObject.GetLookups(userRule.HubInvitedUsersProperty).Cast<Lookup>() ?? Array.Empty<Lookup>())
						{
							if (GetZalnomexIdFromLookup(env.Vault, hubInvitedUser).Equals(Guid.Empty))
							{
								uncreatedLookupsPerRule.Add(hubInvitedUser);
							}
						}
					}

					// Removes duplicates by ItemGUID and keeps the first occurrence. Without this,
					// a person listed both as admin and as invited user would be queued for
					// creation twice under the same rule.
					uncreatedUsers[userRule] = uncreatedLookupsPerRule.GroupBy(user => user.ItemGUID).Select(group => group.First()).ToList();
				}

			}

			return uncreatedUsers;

		}

		/// <summary>
		/// Adds only invited users that have no portal ID to the caller's dictionary; the other hub
		/// roles are not considered here. Duplicates are skipped through Contains on ObjVerEx.
		/// </summary>
		private void AddUncreatedDirectGroupUsers(EventHandlerEnvironment env, ObjVerEx currentObject, Dictionary<CreateOrUpdateUserRule, List<ObjVerEx>> uncreatedUsers)
		{
			if (Configuration.HubUserConfiguration.CreateOrUpdateRules != null)
			{
				foreach (CreateOrUpdateUserRule userRule in Configuration.HubUserConfiguration.CreateOrUpdateRules)
				{
					if (!uncreatedUsers.TryGetValue(userRule, out List<ObjVerEx> uncreatedObjVerPerUserRule))
					{
						uncreatedObjVerPerUserRule = new List<ObjVerEx>();
						uncreatedUsers.AddOrUpdate(userRule, uncreatedObjVerPerUserRule);
					}

					if (userRule.HubInvitedUsersProperty != null)
					{
						foreach (Lookup hubInvitedUser in currentObject.GetLookups(userRule.HubInvitedUsersProperty).Cast<Lookup>() ?? Array.Empty<Lookup>())
						{
							ObjVerEx userObj = hubInvitedUser.ToObjVerEx(env.Vault);
							if (GetZalnomexIdFromLookup(env.Vault, hubInvitedUser).Equals(Guid.Empty) && !uncreatedObjVerPerUserRule.Contains(userObj))
							{
								uncreatedObjVerPerUserRule.Add(userObj);
							}
						}
					}
				}

			}
		}

		/// <summary>
		/// Takes groups from the general or the hub-specific group property, as chosen by
		/// propertyToUse. Any other value leaves every rule with an empty list. Unlike users,
		/// groups are not de-duplicated.
		/// </summary>
		private Dictionary<CreateOrUpdateUserGroupRule, List<Lookup>> GetUncreatedUserGroupLookupsOnHubObject(EventHandlerEnvironment env, ObjVerEx currentObject, GroupPropertyToUse propertyToUse)
		{
			Dictionary<CreateOrUpdateUserGroupRule, List<Lookup>> uncreatedGroups = new Dictionary<CreateOrUpdateUserGroupRule, List<Lookup>>();

			if (Configuration.HubGroupConfiguration.CreateOrUpdateRules != null)
			{
				foreach (CreateOrUpdateUserGroupRule userGroupRule in Configuration.HubGroupConfiguration.CreateOrUpdateRules)
				{
					if (!uncreatedGroups.TryGetValue(userGroupRule, out List<Lookup> uncreatedLookupsPerRule))
					{
						uncreatedLookupsPerRule = new List<Lookup>();
						uncreatedGroups.AddOrUpdate(userGroupRule, uncreatedLookupsPerRule);
					}

					IEnumerable<Lookup> lookups = new List<Lookup>();

					if (userGroupRule.GroupPropertyForHubs != null && propertyToUse == GroupPropertyToUse.CompanyGroupForHub)
					{
						lookups = currentObject.GetLookups(userGroupRule.GroupPropertyForHubs).Cast<Lookup>() ?? Array.Empty<Lookup>();
					}
					else if (userGroupRule.HubGroupPropertyForHubs != null && propertyToUse == GroupPropertyToUse.HubGroupForHub)
					{
						lookups = currentObject.GetLookups(userGroupRule.HubGroupPropertyForHubs).Cast<Lookup>() ?? Array.Empty<Lookup>();
					}

					foreach (Lookup hubGroup in lookups)
					{
						if (GetZalnomexIdFromLookup(env.Vault, hubGroup).Equals(Guid.Empty))
						{
							uncreatedLookupsPerRule.Add(hubGroup);
						}
					}

				}

			}

			return uncreatedGroups;

		}

		/// <summary>
		/// Maps each group without a portal ID to its hub ID. A null value means no hub ID was
		/// found for the group.
		/// </summary>
		private Dictionary<ObjVerEx, Guid?> GetUncreatedUserGroupLookupsOnUserObject(EventHandlerEnvironment env, ObjVerEx currentObject, GroupPropertyToUse propertyToUse)
		{
			Dictionary<ObjVerEx, Guid?> uncreatedGroups = new Dictionary<ObjVerEx, Guid?>();

			if (Configuration.HubGroupConfiguration.CreateOrUpdateRules != null)
			{
				foreach (CreateOrUpdateUserGroupRule userGroupRule in Configuration.HubGroupConfiguration.CreateOrUpdateRules)
				{
					IEnumerable<Lookup> lookups = new List<Lookup>();

					if (userGroupRule.GroupPropertyForUsers != null && propertyToUse == GroupPropertyToUse.GroupForUser)
					{
						lookups = currentObject.GetLookups(userGroupRule.GroupPropertyForUsers).Cast<Lookup>() ?? Array.Empty<Lookup>();
					}


					foreach (Lookup userGroup in lookups)
					{
						if (GetZalnomexIdFromLookup(env.Vault, userGroup).Equals(Guid.Empty))
						{
							ObjVerEx objVer = new ObjVerEx(env.Vault, userGroup);

							// The group is added with null first, so it is still reported when no
							// hub ID can be resolved; a hub ID found through an earlier rule is kept.
							if (!uncreatedGroups.ContainsKey(objVer)) uncreatedGroups.Add(objVer, null);

							Guid? hubId = GetHubIdOfGroup(env.Vault, objVer, userGroupRule);

							if (hubId.HasValue)
							{
								uncreatedGroups[objVer] = hubId;
							}
						}
					}

				}

			}

			return uncreatedGroups;

		}


		/// <summary>
		/// Returns (email, full name). Both are null when the account lookup throws, which callers
		/// keep distinct from an empty email.
		/// </summary>
		public (string?, string?) GetCurrentUserEmail(EventHandlerEnvironment env)
		{
			try
			{
				LoginAccount account = env.Vault.UserOperations.GetLoginAccountOfUser(env.CurrentUserID);

				return (account?.EmailAddress, account?.FullName);
			}
			catch
			{
				return (null, null);
			}
		}

		/// <summary>
		/// Get the Hub object depending on the Zalnomex GUID.
		/// </summary>
		public ObjVerEx GetHubByZalnomexGUID(Vault vault, string hubId)
		{
			// The first rule whose hub object type yields a match wins. Deleted objects are
			// excluded, and the result is null when nothing matches.
			ObjVerEx obj = null;

			//Search hub object
			foreach (CreateOrUpdateHubRule hubRule in Configuration.HubConfiguration.CreateOrUpdateRules)
			{
				if (hubRule.OTHub != null)
				{
					MFSearchBuilder search = new MFSearchBuilder(vault);
					search.Property(Configuration.ZalnomexGlobalSettings.ZalnomexId, MFDataType.MFDatatypeText, hubId);
					search.ObjType(hubRule.OTHub);
					search.Deleted(false);

					obj = search.FindOneEx();

					if (obj != null)
					{
						break;
					}
				}
			}

			return obj;
		}

		/// <summary>
		/// Get the Hub name depending on the Zalnomex GUID.
		/// </summary>
		public string GetHubNameByZalnomexGuid(Vault vault, string hubId, bool useObjectTitle = true)
		{
			FormattableString msg = $"Failed to retrieve Hub name of {hubId}";

			// Any exception is logged and yields an empty string, so callers never receive null
			// from this method.
			try
			{
				ObjVerEx hubObj = GetHubByZalnomexGUID(vault, hubId);
				if (!useObjectTitle)
				{
					CreateOrUpdateHubRule hubRule = GetMatchingHubObjectRule(hubObj, false);
					if (!hubObj.TryGetProperty(hubRule.HubNameProperty, out var propertyValue))
					{
						Logger.Info(msg);
						return "";
					}
					return propertyValue.GetValue<string>();
				}
				else
				{
					return hubObj?.Title ?? string.Empty;
				}
			}
			catch
			{
				Logger.Info(msg);
				return "";
			}

		}

		public HubInfo GetHubInfo(Vault vault, Guid hubId)
		{
			// Always uses the object title rather than the configured hub name property.
			return new HubInfo(hubId, GetHubNameByZalnomexGuid(vault, hubId.ToString(),true));
		}

		/// <summary>
		/// Get the hub user depending on the Zalnomex GUID.
		/// </summary>
		public ObjVerEx GetPersonByZalnomexGUID(Vault vault, string userId, bool includeDeleted = false)
		{
			ObjVerEx obj = null;

			//Search hub user
			foreach (CreateOrUpdateUserRule userRule in Configuration.HubUserConfiguration.CreateOrUpdateRules)
			{
				if (userRule.OTHubUser != null)
				{
					MFSearchBuilder search = new MFSearchBuilder(vault);
					search.Property(Configuration.ZalnomexGlobalSettings.ZalnomexId, MFDataType.MFDatatypeText, userId);
					search.ObjType(userRule.OTHubUser);
					if (!includeDeleted)
					{
						search.Deleted(false);
					}

					obj = search.FindOneEx();

					if (obj != null)
					{
						break;
					}
				}
			}

			return obj;
		}

		/// <summary>
		/// Get the user group depending on the Zalnomex GUID.
		/// </summary>
		public ObjVerEx GetUserGroupByZalnomexGUID(Vault vault, string groupId, bool includeDeleted = false)
		{
			ObjVerEx obj = null;

			if (Configuration.HubGroupConfiguration.CreateOrUpdateRules != null)
			{
				foreach (CreateOrUpdateUserGroupRule userGroupRule in Configuration.HubGroupConfiguration.CreateOrUpdateRules)
				{
					//Search user group
					if (userGroupRule.OTUserGroup != null)
					{
						MFSearchBuilder search = new MFSearchBuilder(vault);
						search.Property(Configuration.ZalnomexGlobalSettings.ZalnomexId, MFDataType.MFDatatypeText, groupId);
						search.ObjType(userGroupRule.OTUserGroup);
						if (!includeDeleted)
						{
							search.Deleted(false);
						}

						obj = search.FindOneEx();

						if (obj != null)
						{
							break;
						}
					}
				}
			}

			return obj;
		}


		public List<ObjVerEx> GetGroupsInVault(Vault vault)
		{
			List<ObjVerEx> groups = new List<ObjVerEx>();

			if (Configuration.HubGroupConfiguration.CreateOrUpdateRules != null)
			{
				foreach (CreateOrUpdateUserGroupRule userGroupRule in Configuration.HubGroupConfiguration.CreateOrUpdateRules)
				{
					//Search user groups
					if (userGroupRule.OTUserGroup != null)
					{
						MFSearchBuilder search = new MFSearchBuilder(vault);
						search.ObjType(userGroupRule.OTUserGroup);
						// The two conditions together keep only objects that already carry a
						// non-empty portal ID. One excludes a missing property and the other
						// excludes a property that is set but empty.
						search.PropertyNotMissing(Configuration.ZalnomexGlobalSettings.ZalnomexId);
						search.PropertyNot(Configuration.ZalnomexGlobalSettings.ZalnomexId, MFDataType.MFDatatypeText, string.Empty);
						search.Deleted(false);

						groups.AddRange(search.FindEx());
					}
				}
			}

			return groups;
		}

		public List<ObjVerEx> GetUsersInVault(Vault vault)
		{
			List<ObjVerEx> users = new List<ObjVerEx>();

			if (Configuration.HubUserConfiguration.CreateOrUpdateRules != null)
			{
				foreach (CreateOrUpdateUserRule userRule in Configuration.HubUserConfiguration.CreateOrUpdateRules)
				{
					//Search hub user
					if (userRule.OTHubUser != null)
					{
						MFSearchBuilder search = new MFSearchBuilder(vault);
						search.ObjType(userRule.OTHubUser);
						search.PropertyNotMissing(Configuration.ZalnomexGlobalSettings.ZalnomexId);
						search.PropertyNot(Configuration.ZalnomexGlobalSettings.ZalnomexId, MFDataType.MFDatatypeText, string.Empty);
						search.Deleted(false);

						users.AddRange(search.FindEx());
					}
				}
			}

			return users;
		}

		public List<ObjVerEx> GetHubsInVault(Vault vault)
		{
			List<ObjVerEx> hubs = new List<ObjVerEx>();

			if (Configuration.HubConfiguration.CreateOrUpdateRules != null)
			{
				foreach (CreateOrUpdateHubRule hubRule in Configuration.HubConfiguration.CreateOrUpdateRules)
				{
					//Search hubs
					if (hubRule.OTHub != null)
					{
						MFSearchBuilder search = new MFSearchBuilder(vault);
						search.ObjType(hubRule.OTHub);
						search.PropertyNotMissing(Configuration.ZalnomexGlobalSettings.ZalnomexId);
						search.PropertyNot(Configuration.ZalnomexGlobalSettings.ZalnomexId, MFDataType.MFDatatypeText, string.Empty);
						search.Deleted(false);

						hubs.AddRange(search.FindEx());
					}
				}
			}

			return hubs;
		}

		/// <summary>
		/// Checks every group before failing, so a single exception lists all groups the portal
		/// cannot find.
		/// </summary>
		public void CheckAddedGroups(Dictionary<Guid, string> groupGuids)
		{
			Dictionary<Guid, string> missingGroups = new Dictionary<Guid, string>();

			foreach (KeyValuePair<Guid, string> group in groupGuids)
			{
				if (!IsUserGroupIDValid(group.Key, out _))
				{
					missingGroups.AddOrUpdate(group.Key, group.Value);
				}
			}

			if (missingGroups.Count != 0)
			{
				throw new Exception(GetErrorMessageWithList(Resources.ErrorText_NonExistingGroups, missingGroups));
			}
		}

		/// <summary>
		/// If we can find the hub on zalnomex, then the Hub ID is valid
		/// </summary>
		/// <param name="hubID"></param>
		/// <returns></returns>
		public bool IsHubIDValid(Guid hubID)
		{
			// A hub counts as existing when the portal returns a non-empty status; the error
			// output is discarded.
			return !String.IsNullOrEmpty(zalnomexClient.GetHubStatus(hubID, out _));
		}

		/// <summary>
		/// If we can fetch the user from Zalnomex, then the user ID is valid.
		/// </summary>
		public bool IsUserIDValid(Guid userID)
		{
			return zalnomexClient.GetUserInZalnomex(userID, out _) != null;
		}

		/// <summary>
		/// Returns false both when the group is not found and when the call fails. In the failure
		/// case, apiError is set and logged.
		/// </summary>
		public bool IsUserGroupIDValid(Guid userGroupID, out ErrorResultDTO apiError)
		{
			GroupDTO groupInZalnomex = zalnomexClient.GetGroupInZalnomex(userGroupID, out apiError);
			if (apiError != null)
			{
				LogApiError(apiError, string.Format("Failed to get information for group {0} from Zalnomex", userGroupID));
			}
			return groupInZalnomex != null;
		}

		/// <summary>
		/// Builds the version comment shown when portal creation fails. Branch order matters: an
		/// empty errorMessage is read as missing rights and wins over every other cause. An empty
		/// (not null) email means the account has no email address. A null currentUserGuid means the
		/// portal account lookup threw.
		/// </summary>
		public void AddZalnomexCreationFailureComment(EventHandlerEnvironment env, ZalnomexObjectType creationType, bool isGroupHubSpecific, string errorMessage, string details)
		{

			// Starts as Guid.Empty rather than null, so only a throwing lookup selects the "no
			// account found" text. If the email is null or empty, the lookup is skipped and this
			// stays empty.
			Guid? currentUserGuid = Guid.Empty;
			string userEmail = GetCurrentUserEmail(env).Item1;

			try
			{
				if (userEmail != null && userEmail != string.Empty)
				{
					currentUserGuid = GetCurrentUserGuidInZalnomex(env).Item1;
				}
			}
			catch (Exception)
			{
				currentUserGuid = null;
			}

			PropertyValue propVal = new PropertyValue() { PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefComment };

			string logMessage = string.Empty;
			string adminMessage = string.Empty;

			string userFullName = GetCurrentUserEmail(env).Item2;

			string itemType = "";
			switch (creationType)
			{
				case ZalnomexObjectType.Group:
					itemType = isGroupHubSpecific ? "hub-specific user group" : "company user group";
					break;
				case ZalnomexObjectType.User:
					itemType = "user";
					break;
				case ZalnomexObjectType.Hub:
					itemType = "hub";
					break;
			}

			string message;
			if (errorMessage == string.Empty)
			{
				// The log line carries the user ID and the comment carries the full name. An "s"
				// is appended for the plural, e.g. "user" becomes "users".
				logMessage += " " + string.Format(Resources.CommentText_NoRightsToCreateZalnomexObject, env.CurrentUserID, itemType + "s");
				string hubInfo = isGroupHubSpecific ? " for the selected hub" : String.Empty;
				message = string.Format(Resources.CommentText_NoZalnomexObjectCreation, itemType, String.Format(Resources.CommentText_NoRightsToCreateZalnomexObject, userFullName, itemType + "s" + hubInfo));
			}
			else if (userEmail == string.Empty)
			{
				logMessage += " " + string.Format(Resources.CommentText_NoEmailForUserAccount, env.CurrentUserID);
				message = string.Format(Resources.CommentText_NoZalnomexObjectCreation, itemType, string.Format(Resources.CommentText_NoEmailForUserAccount, userFullName));
			}
			else if (currentUserGuid == null)
			{
				logMessage += " " + errorMessage;
				message = string.Format(Resources.CommentText_NoZalnomexObjectCreation, itemType, string.Format(Resources.CommentText_NoAccountFoundInZalnomex, userFullName));
			}
			else
			{
				logMessage += " " + errorMessage;
				message = string.Format(Resources.CommentText_NoZalnomexObjectCreation, itemType, errorMessage);
			}

			if (!string.IsNullOrWhiteSpace(details))
			{
				message = message + " (" + details + ")";
			}

			Logger.Warn($"{logMessage}");

			// The comment is set on env.ObjVer, the version being handled by the event.
			propVal.Value.SetValue(MFDataType.MFDatatypeMultiLineText, message);

			env.Vault.ObjectPropertyOperations.SetVersionComment(env.ObjVer, propVal);
		}

		/// <summary>
		/// Whether the current user may create the hub or group in Zalnomex (a group in the hub, when one is given).
		/// When not, or when the check fails, the failure comment goes on the new object.
		/// </summary>
		private bool CreationAllowedOrCommented(EventHandlerEnvironment env, ZalnomexOperationType operation, ZalnomexObjectType creationType, Guid? hubGuid)
		{
			string errorMessage = string.Empty;
			string missingRole = null;
			try
			{
				if (CurrentUserHasRights(env, operation, out missingRole, hubGuid))
				{
					return true;
				}
			}
			catch (Exception ex)
			{
				errorMessage = ex.Message;
			}
			AddZalnomexCreationFailureComment(env, creationType, hubGuid.HasValue, errorMessage, missingRole);
			return false;
		}

		private bool RunWithoutDelay()
		{
			return true;
		}

		/// <summary>
		/// Returns the logo bytes, or an empty array when the logo property has no value. Throws
		/// when there is more than one logo lookup, when the logo object has no files, when no file
		/// has an allowed extension, or when every allowed file is too large.
		/// </summary>
		internal byte[] GetHubLogoInMFiles(EventHandlerEnvironment env, ObjVerEx currentObject)
		{
			// The property name is used only in the error messages.
			string name = GetPropertyName(env.Vault, Configuration.HubConfiguration.HubLogoProperty);

			List<ObjVerEx> lookupObjVers = currentObject.GetLookups(Configuration.HubConfiguration.HubLogoProperty).ToObjVerExs(env.Vault);
			if (lookupObjVers.Count == 1)
			{
				ObjVerEx logoObjVer = lookupObjVers.First();

				ObjectVersionAndProperties fullObjectInfo = env.Vault.ObjectOperations.GetObjectVersionAndProperties(logoObjVer.ObjVer);
				if (fullObjectInfo.VersionData.Files.Count == 0)
				{
					throw new Exception(string.Format(Resources.ErrorText_NoHubLogoObjectFilesFound, name));
				}

				bool isFileTypeValid = false;
				bool isFileSizeValid = false;
				ObjectFile? selectedFileIfValid = null;

				foreach (ObjectFile objFile in fullObjectInfo.VersionData.Files)
				{
					// Extensions are compared case-insensitively. The first allowed file within
					// MaxHubLogoFileSize is chosen, and any later files are ignored.
					if (AllowedHubLogoFormats.Contains(objFile.Extension, StringComparer.OrdinalIgnoreCase))
					{
						isFileTypeValid = true;
						if (objFile.LogicalSizeEx.Size <= MaxHubLogoFileSize)
						{
							isFileSizeValid = true;
							selectedFileIfValid = objFile;
							break;
						}
						else
						{
							// Because the loop stops at the first file that fits, "too large" is
							// reported only when every file of an allowed type exceeds the limit.
							isFileSizeValid = false;
						}
					}
				}

				if (!isFileTypeValid)
				{
					throw new Exception(string.Format(Resources.ErrorText_InvalidHubLogoFileType, name));
				}
				else if (isFileTypeValid && !isFileSizeValid)
				{
					throw new Exception(string.Format(Resources.ErrorText_SelectedHubLogoTooLarge, name));
				}

				if (selectedFileIfValid != null)
				{
					var tempFile = AutoTempFile.Create();

					byte[]? destination = new byte[] { };

					try
					{
						env.Vault.ObjectFileOperations.DownloadFile(selectedFileIfValid.ID, selectedFileIfValid.Version, tempFile.Path);
						destination = ImageToBinary(tempFile.Path);
						// The temp file is disposed on both the success and the failure path.
						tempFile.Dispose();
						return destination;
					}
					catch (Exception)
					{
						tempFile.Dispose();
						throw;
					}
				}
			}
			else if (lookupObjVers.Count > 1)
			{
				throw new Exception(Resources.ErrorText_OnlyOneHubLogoAllowed);
			}

			return Array.Empty<byte>();
		}

		/// <summary>
		/// Reads the whole file into a buffer sized from the stream length.
		/// </summary>
		public static byte[]? ImageToBinary(string imagePath)
		{
			byte[]? buffer = null;

			using (FileStream fs = new FileStream(imagePath, FileMode.Open, FileAccess.Read))
			{
				buffer = new byte[fs.Length];
				fs.Read(buffer, 0, (int)fs.Length);
			}

			return buffer;
		}

		/// <summary>
		/// The file types that a hub logo may have.
		/// </summary>
		internal static readonly string[] AllowedHubLogoFormats = { "png", "jpg", "jpeg" };

		/// <summary>
		/// The largest hub logo file, in bytes.
		/// </summary>
		internal const long MaxHubLogoFileSize = 1024 * 1024;

		/// <summary>
		/// Logs a failed Zalnomex call with what was being done.
		/// </summary>
		public void LogApiError(ErrorResultDTO apiError, string message)
		{
			Logger.Error($"{message} {apiError.FullError}");
		}

		/// <summary>
		/// The message followed by the names and IDs of the items.
		/// </summary>
		public string GetErrorMessageWithList(string message, Dictionary<Guid, string> items)
		{
			return message + " " + string.Join(", ", items.Select(item => $"{item.Value} ({item.Key})"));
		}

		/// <summary>
		/// The message format with the items, separated by commas, in its place {0}.
		/// </summary>
		public string GetErrorMessageFormatWithList(string messageFormat, IEnumerable<string> items)
		{
			return string.Format(messageFormat, string.Join(", ", items));
		}

		/// <summary>
		/// The ID and account of the current user's Zalnomex account, found by the e-mail address of the user's login
		/// account. Throws when the user has no e-mail address or no account.
		/// </summary>
		public (Guid?, UserDTO) GetCurrentUserGuidInZalnomex(EventHandlerEnvironment env)
		{
			string email = GetCurrentUserEmail(env).Item1;
			if (string.IsNullOrEmpty(email))
			{
				throw new Exception(Resources.ErrorText_NoEmailForCurrentUser);
			}
			Guid? userId = zalnomexClient.SearchForUser(email, out ErrorResultDTO searchError);
			if (searchError != null)
			{
				LogApiError(searchError, $"Failed to find the Zalnomex account of {email}.");
			}
			if (userId == null)
			{
				throw new Exception(Resources.ErrorText_NoZalnomexUserForCurrentUser);
			}
			UserDTO account = zalnomexClient.GetUserInZalnomex(userId.Value, out ErrorResultDTO userError);
			if (userError != null)
			{
				LogApiError(userError, $"Failed to get the Zalnomex account {userId} of {email}.");
				throw new Exception(Resources.ErrorText_FailedToGetUser);
			}
			return (userId, account);
		}

		/// <summary>
		/// The role of a user or group in the hub, from the hub's identities (read from Zalnomex when not given). Hub
		/// admins and owners have the designer and user manager roles too.
		/// </summary>
		public UserOrGroupRole GetRoleInHub(Guid hubGuid, Guid identityId, ICollection<HubUserDTO> hubUsers)
		{
			if (hubUsers == null)
			{
				hubUsers = zalnomexClient.GetHubUsers(hubGuid, out ErrorResultDTO usersError);
				if (usersError != null)
				{
					LogApiError(usersError, $"Failed to get the users of hub {hubGuid} from Zalnomex.");
					throw new Exception(Resources.ErrorText_FailedToGetHubUsers);
				}
			}
			HubUserDTO identity = hubUsers.FirstOrDefault(user => user.Id == identityId && user.Enabled);
			if (identity == null)
			{
				return UserOrGroupRole.NoHubAccess;
			}
			UserOrGroupRole role = UserOrGroupRole.HubOrGroupUser;
			if (identity.RoomRoles?.Contains("Designer") == true) role |= UserOrGroupRole.HubDesigner;
			if (identity.RoomRoles?.Contains("UserManager") == true) role |= UserOrGroupRole.HubUserManager;
			if (identity.RoomAdmin || identity.RoomOwner) role |= UserOrGroupRole.HubAdmin | UserOrGroupRole.HubDesigner | UserOrGroupRole.HubUserManager;
			if (identity.RoomOwner) role |= UserOrGroupRole.HubOwner;
			return role;
		}

		/// <summary>
		/// Whether the current user may carry out the operation in Zalnomex. Everything is allowed while
		/// EnableZalnomexPermissionsCheck is off. Otherwise the user's Zalnomex account must be internal and enabled; an
		/// administrator may do everything; creating hubs, and external users, needs the room creator right (an external
		/// user invited to a hub may also be created by the hub's user managers); other user and company group operations
		/// need an administrator; hub operations need a role in the hub: the logo a designer, access and hub group members
		/// a user manager (an admin when the member gets a higher role than hub user), the rest an admin, and an admin
		/// for everything while the hub is in its inactive status. missingRole names what the user lacks. Throws when the
		/// current user has no Zalnomex account.
		/// </summary>
		public bool CurrentUserHasRights(EventHandlerEnvironment env, ZalnomexOperationType operation, out string missingRole, Guid? hubGuid = null, int hubStatus = -1, bool internalUser = false, bool viaHubInvite = false, UserOrGroupRole memberRole = UserOrGroupRole.NoHubAccess)
		{
			missingRole = string.Empty;
			if (!Configuration.ZalnomexGlobalSettings.EnableZalnomexPermissionsCheck)
			{
				return true;
			}
			(Guid? currentUserGuid, UserDTO account) = GetCurrentUserGuidInZalnomex(env);
			if (!account.Internal || !account.Enabled)
			{
				missingRole = Resources.ErrorText_CurrentUserMustBeInternalAndEnabled;
				return false;
			}
			if (account.Admin)
			{
				return true;
			}
			UserOrGroupRole requiredRole;
			switch (operation)
			{
				case ZalnomexOperationType.CreateUser when !internalUser && viaHubInvite && hubGuid.HasValue:
					requiredRole = UserOrGroupRole.HubUserManager;
					break;
				case ZalnomexOperationType.CreateHub:
				case ZalnomexOperationType.CreateUser when !internalUser:
					missingRole = account.RoomCreator ? string.Empty : "Room Creator";
					return account.RoomCreator;
				case ZalnomexOperationType.CreateUser:
				case ZalnomexOperationType.ChangeUserStatus:
				case ZalnomexOperationType.ModifyUserCompanyGroups:
				case ZalnomexOperationType.ModifyAccountData:
				case ZalnomexOperationType.ModifyUserLanguage:
				case ZalnomexOperationType.CreateCompanyGroup:
				case ZalnomexOperationType.ModifyCompanyGroupUsers:
				case ZalnomexOperationType.DeleteCompanyGroup:
					missingRole = "Administrator";
					return false;
				case ZalnomexOperationType.ChangeHubLogo:
					requiredRole = UserOrGroupRole.HubDesigner;
					break;
				case ZalnomexOperationType.ModifyHubAccess:
				case ZalnomexOperationType.ModifyUserHubGroups:
				case ZalnomexOperationType.ModifyHubGroupUsers:
					requiredRole = (memberRole & ~UserOrGroupRole.HubOrGroupUser) == UserOrGroupRole.NoHubAccess ? UserOrGroupRole.HubUserManager : UserOrGroupRole.HubAdmin;
					break;
				default:
					requiredRole = UserOrGroupRole.HubAdmin;
					break;
			}
			if (hubStatus != -1 && hubStatus == Configuration.HubConfiguration.HubStatusConfiguration?.HubDisabledStatus)
			{
				requiredRole = UserOrGroupRole.HubAdmin;
			}
			if (hubGuid.HasValue && GetRoleInHub(hubGuid.Value, currentUserGuid.Value, null).HasFlag(requiredRole))
			{
				return true;
			}
			missingRole = new HubCreatorRoleOptions().GetOptions(null).First(option => (UserOrGroupRole)option.Value == requiredRole).Label;
			return false;
		}

		/// <summary>
		/// Adds ("Add") the users to the Zalnomex group, or removes ("Remove") them; the users whose change failed are
		/// returned by the operation.
		/// </summary>
		public void AddOrRemoveUsersOfGroup(ObjVerEx groupObject, Guid groupId, Dictionary<Guid, string> users, string operation, out Dictionary<Guid, string> failedUsersToAdd, out Dictionary<Guid, string> failedUsersToRemove)
		{
			failedUsersToAdd = new Dictionary<Guid, string>();
			failedUsersToRemove = new Dictionary<Guid, string>();
			foreach (KeyValuePair<Guid, string> user in users)
			{
				ErrorResultDTO apiError;
				if (operation == "Add" && !zalnomexClient.AddUserToGroup(groupId, user.Key, out apiError))
				{
					LogApiError(apiError, $"Failed to add user {user.Value} ({user.Key}) to group {groupObject.Title} ({groupId}).");
					failedUsersToAdd.AddOrUpdate(user.Key, user.Value);
				}
				else if (operation == "Remove" && !zalnomexClient.RemoveUserFromGroup(groupId, user.Key, out apiError))
				{
					LogApiError(apiError, $"Failed to remove user {user.Value} ({user.Key}) from group {groupObject.Title} ({groupId}).");
					failedUsersToRemove.AddOrUpdate(user.Key, user.Value);
				}
			}
		}

		/// <summary>
		/// Adds ("Add") the Zalnomex user to the groups, or removes ("Remove") the user from them; each group goes to the
		/// failed or the done groups.
		/// </summary>
		public void AddOrRemoveGroupsOfUser(ObjVerEx userObject, Guid userId, Dictionary<Guid, string> groups, string operation, ref Dictionary<Guid, string> failedGroups, ref Dictionary<Guid, string> doneGroups)
		{
			foreach (KeyValuePair<Guid, string> group in groups)
			{
				ErrorResultDTO apiError;
				bool done = operation == "Add"
					? zalnomexClient.AddUserToGroup(group.Key, userId, out apiError)
					: zalnomexClient.RemoveUserFromGroup(group.Key, userId, out apiError);
				if (done)
				{
					doneGroups.AddOrUpdate(group.Key, group.Value);
				}
				else
				{
					LogApiError(apiError, $"Failed to {operation.ToLowerInvariant()} user {userObject.Title} ({userId}) in group {group.Value} ({group.Key}).");
					failedGroups.AddOrUpdate(group.Key, group.Value);
				}
			}
		}
	}
}

/*
 * Wraps a remote REST API for accounts, groups, rooms (called hubs here), shares, modules and
 * widgets. Each public method builds a fresh request through CreateApiRequestBase, sends one HTTP
 * call, and maps the outcome to a return value plus an out ErrorResultDTO. With the token
 * constructor, every request carries the token passed in. With the vault constructor, each request
 * first goes through GetOrUpdateAccessToken, which reuses a stored identity-provider token while
 * it validates and otherwise fetches a new one. Error handling differs between methods: some
 * return null, false or empty on failure, some return whatever data arrived and only set apiError,
 * and a few treat specific not-found or already-exists codes as success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalnomex.API.Client.DTO;
using Zalnomex.VAF.Utility;
using MFiles.VAF.Configuration.Logging;
using MFilesAPI;
using System.Net;
using Zalnomex.API.Client.OpenId;

namespace Zalnomex.API.Client
{
    /// <summary>
    /// Holds no request state apart from the current access token, so one instance serves many
    /// calls in sequence. In federated mode each call may replace the token.
    /// </summary>
    public class ZalnomexClient
    {
        /// <summary>
        /// Sent with every request. In federated mode CreateApiRequestBase reassigns it before each
        /// request. It can end up null if the provider could not be reached.
        /// </summary>
        private string accessToken;
        /// <summary>
        /// Fixed at construction and used as the root for every request. It can be empty when the
        /// info lookup in GetBaseUrl found no entries.
        /// </summary>
        private readonly string apiUrl;
        /// <summary>
        /// Set only by the vault constructor. It is null on a client built with a plain token, and
        /// GetOrUpdateAccessToken is never reached in that case.
        /// </summary>
        private readonly StorageManager StorageManager;
        private readonly ILogger Logger;
        /// <summary>
        /// Acts as the switch for automatic token handling. CreateApiRequestBase refreshes the
        /// token only when this is non-null, and only the vault constructor sets it.
        /// </summary>
        private readonly FederatedAuthConfiguration federatedAuthConfig;

        /// <summary>
        /// Creates a client for the given site url and access token.
        /// </summary>
        /// <param name="zalnomexUrl"></param>
        /// <param name="token"></param>
        /// <param name="getBaseUrl"></param>
        public ZalnomexClient(string zalnomexUrl, string token, bool getBaseUrl = false)
        {
            // This assignment is process-wide on ServicePointManager. It changes the allowed
            // protocols for every later HttpWebRequest in the AppDomain, not just this client's,
            // and it runs again each time a client is constructed.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // must be not null or spaces for object ApiRequest to not throw error.
            if (getBaseUrl)
            {
                // If the info endpoint reports an error, construction fails with a plain Exception
                // carrying FullError. An empty entry list does not throw and leaves apiUrl empty.
                apiUrl = GetBaseUrl(zalnomexUrl, out ErrorResultDTO error);
                if (error != null)
                {
                    throw new Exception(error.FullError);
                }
            }
            else
            {
                Uri apiBase = new Uri(new Uri(zalnomexUrl), "/Api/Preview2/");
                apiUrl = apiBase.ToString();
            }

            this.accessToken = token;
        }

        /// <summary>
        /// This chains to the token constructor with no token and the given getBaseUrl. The token is
        /// fetched on the first request through CreateApiRequestBase. StorageManager and Logger are
        /// assigned only after the chained constructor has run.
        /// </summary>
        public ZalnomexClient(Vault permanentVault, string vaultAppName, ILogger logger, string zalnomexUrl, string companyId, string applicationIdUri, string clientId, string clientSecret, string identityProviderMetadata, string zalnomexConfigurationName = null, bool getBaseUrl = false) : this(zalnomexUrl, null, getBaseUrl)
        {
            // The storage key comes from the vault and the application name. Tokens written here
            // by GetOrUpdateAccessToken are read back on the next request.
            this.StorageManager = new StorageManager(permanentVault, vaultAppName);
            this.Logger = logger;
            // The identity provider settings are bundled once here and passed to ApiRequest and
            // OpenIdProvider on every request.
            this.federatedAuthConfig = new FederatedAuthConfiguration()
            {
                ZalnomexConfigurationName = zalnomexConfigurationName,
                CompanyId = companyId,
                IdentityProviderSettings = new IdentityProvideSettings()
                {
                    ApplicationIdUri = applicationIdUri,
                    ClientId = clientId,
                    ClientSecret = clientSecret,
                    IdentityProviderMetadata = identityProviderMetadata
                }
            };
        }        

        /// <summary>
        /// Looks up the real API root from the service's info endpoint instead of assuming a fixed
        /// path. It returns the first entry's BaseUrl. On a failed call it returns empty and sets
        /// error.
        /// </summary>
        private string GetBaseUrl(string zalnomexUrl, out ErrorResultDTO error)
        {
            // The null-conditional call lets this run when no logger is assigned.
            this.Logger?.Debug($"Get base URL from {zalnomexUrl}/Svc/Info/Api");                        
            Uri infoApiRoute = new Uri(new Uri(zalnomexUrl), "Svc/Info/Api");
            // This request is made with an empty token and without federated settings, because no
            // client token exists yet during construction.
            var apiRequest = new ApiRequest(infoApiRoute.ToString(), string.Empty);
            WebResponseDTO<GetBaseApiUrlRequestDTO> baseApiUrlRequest = apiRequest.Get<GetBaseApiUrlRequestDTO>(true);
            error = null;

            if (baseApiUrlRequest.IsError)
            {
                error = baseApiUrlRequest.Error;
                return string.Empty;
            }

            // On success Data is dereferenced directly. Only the Entries list is checked for null
            // or emptiness. If there are several entries, only the first one counts.
            if (baseApiUrlRequest.Data.Entries != null && baseApiUrlRequest.Data.Entries.Any())
            {
                return baseApiUrlRequest.Data.Entries.First().BaseUrl;
            }
            else
            {
                return string.Empty;
            }
        }

        // -------------

        public bool TestConnection(out ErrorResultDTO apiError)
        {
            apiError = null;

            // throw error if token is incorrect.
            var testSearch = "testing";

            // The whole query string is passed as the route. The call succeeds only if the current
            // token is accepted, which is what makes it usable as a connectivity and credential
            // check.
            WebResponseDTO result = CreateApiRequestBase("Account", $"?Search={testSearch}")
                .Get();

            if (result.IsError)
            {
                apiError = result.Error;
                return false;
            }

            return true;
        }

        // ---------- //
        #region USER //
        // ---------- //

        public List<UserDTO> GetAllUsersInZalnomex(out ErrorResultDTO apiError)
        {
            apiError = null;

            // An empty route lists every account. On error the result is null. A successful
            // response without data also yields null, so null alone does not signal failure.
            WebResponseDTO<GetUsersResponseDTO> result = CreateApiRequestBase("Account", "")
                .Get<GetUsersResponseDTO>();

            if (result.IsError)
            {
                apiError = result.Error;
                return null;
            }

            return result.Data?.Accounts;
        }

        public UserDTO GetUserInZalnomex(Guid userId, out ErrorResultDTO apiError)
        {
            apiError = null;

            // The Guid is formatted into the path with the default hyphenated format.
            WebResponseDTO<UserDTO> result = CreateApiRequestBase("Account", $"/{userId}")
                .Get<UserDTO>();

            if (result.IsError)
            {
                apiError = result.Error;
                return null;
            }
            return result.Data;
        }

        public bool UpdateUserEnabledStatus(UserDTO user, bool enabledStatus, out ErrorResultDTO apiError)
        {
            apiError = null;

            // The PUT sends the full rights object, not just the flag. Every right except Enabled
            // is copied from the passed user, so stale values in that object are sent back as they
            // are. The user must be non-null.
            var request = CreateApiRequestBase("Account", $"/{user.UserId}")
                .WithBody(new UpdateUserAccountRightsRequestDTO
                {
                    UserId = user.UserId,
                    Enabled = enabledStatus,
                    Admin = user.Admin,
                    OutlookAccess = user.OutlookAccess,
                    OutlookSettingsAccess = user.OutlookSettingsAccess,
                    RoomCreator = user.RoomCreator,
                    RoomTemplateCreator = user.RoomTemplateCreator,
                });

            // Any failure yields false with apiError set. Success is a fixed true and does not
            // read IsSuccess.
            WebResponseDTO result = request.Put();

            if (result.IsError)
            {
                apiError = result.Error;
                return false;
            }
            return true;
        }

        public bool DisableUserAndDeleteUserFiles(Guid userID, out ErrorResultDTO apiError)
        {
            apiError = null;

            // This is a single DELETE on the account path. Whatever happens to the user's data
            // beyond that is decided by the server.
            WebResponseDTO result = CreateApiRequestBase("Account", $"/{userID}")
                .Delete();

            if (result.IsError)
            {
                apiError = result.Error;
                return false;
            }
            return true;
        }

        public string GetAsyncTaskStatus(Guid taskId, out ErrorResultDTO apiError)
        {
            apiError = null;

            // On error it returns an empty string instead of null. On success Data is dereferenced
            // without a null check.
            WebResponseDTO<GetAsyncTaskStatusResponseDTO> result = CreateApiRequestBase("AsyncTask", $"/{taskId}/Status")
                .Get<GetAsyncTaskStatusResponseDTO>();

            if (result.IsError)
            {
                apiError = result.Error;
                return string.Empty;
            }

            return result.Data.status;
        }
        #endregion

        // -------------- //
        #region HUB INFO //
        // -------------- //
        public List<HubFullInfoDTO> GetAllHubsInZalnomex(Guid companyId, out ErrorResultDTO apiError)
        {
            apiError = null;

            // The module and its route are set separately because the base helper gets an empty
            // route. OnRoute then adds the company-scoped path.
            WebResponseDTO<GetAllHubsInfoResponseDTO> result = CreateApiRequestBase("Company", "")
                .OnRoute($"/{companyId}/Rooms")
                .Get<GetAllHubsInfoResponseDTO>();

            if (result.IsError)
            {
                apiError = result.Error;
                return null;
            }

            return result.Data?.Rooms;
        }

        
        public Guid? SearchForUser(string email, out ErrorResultDTO apiError)
        {
            apiError = null;

            // Lookup by email goes through a POST body rather than a query string. The result is
            // null on error, otherwise Data.UserId, with Data not null-checked.
            var result = CreateApiRequestBase("Email", "/Search")
                .WithBody(new SearchUserByEmailRequestDTO()
                {
                    Email = email
                })
                .Post<SearchUserByEmailResponseDTO>();

            if (result.IsError)
            {
                apiError = result.Error;
                return null;
            }

            return result.Data.UserId;
        }

        #endregion

        // ------------ //
        #region GROUPS //
        // ------------ //
        public GroupDTO GetGroupInZalnomex(Guid groupId, out ErrorResultDTO apiError)
        {
            apiError = null;

            // Fetches one group by id.
            var result = CreateApiRequestBase("Group", $"/{groupId}")
                .Get<GroupDTO>();

            if (result.IsError)
            {
                apiError = result.Error;
                return null;
            }

            GroupDTO group = result.Data;
            // The returned DTO's Id is overwritten with the requested id. Callers therefore always
            // see the id they asked for, whatever the response body held.
            group.Id = groupId;

            return group;
        }

        public List<GroupDTO> GetAllGroupsInZalnomex(out ErrorResultDTO apiError)
        {
            apiError = null;

            // The Membership=User filter is passed as the route. That limits the listing to
            // whatever the server counts as user membership.
            WebResponseDTO<GetUserGroupsResponseDTO> result = CreateApiRequestBase("Group", "?Membership=User")
                .Get<GetUserGroupsResponseDTO>();

            if (result.IsError)
            {
                apiError = result.Error;
                return null;
            }

            return result.Data?.Entries;
        }

        /// <summary>
        /// Attach group to room if hubId is not null.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="description"></param>
        /// <param name="hubId"></param>
        /// <param name="apiError"></param>
        /// <returns></returns>
        public Guid? CreateZalnomexGroup(string name, string description, Guid? hubId, out ErrorResultDTO apiError)
        {
            apiError = null;

            // The body is attached after construction because RoomId is conditional.
            var request = CreateApiRequestBase("Group");

            var createGroupRequest = new CreateGroupRequestDTO()
            {
                Name = name,
                Description = description
            };

            // Guid.Empty is treated the same as null, so passing Guid.Empty creates an unattached
            // group instead of sending an empty room id.
            if (hubId.HasValue && hubId.Value != Guid.Empty)
            {
                createGroupRequest.RoomId = hubId.Value;
            }

            request.WithBody(createGroupRequest);

            WebResponseDTO<CreateGroupResponseDTO> result = request.Post<CreateGroupResponseDTO>();

            if (result.IsError)
            {
                apiError = result.Error;
                return null;
            }

            // A successful response without data yields null, the same value returned on error.
            // Check apiError to tell the two apart.
            return result.Data?.Id;
        }

        public bool DeleteUserGroup(Guid userGroupGuid, out ErrorResultDTO apiError)
        {
            apiError = null;

            WebResponseDTO result = CreateApiRequestBase("Group", $"/{userGroupGuid}")
                .Delete();

            if (result.IsError)
            {
                apiError = result.Error;
                return false;
            }

            // This returns IsSuccess rather than a fixed true, so a non-error response can still
            // report false.
            return result.IsSuccess;
        }

        public bool AddUserToGroup(Guid groupId, Guid identityId, out ErrorResultDTO apiError)
        {
            apiError = null;

            // The member to add goes in the body as IdentityId. The group id is in the path.
            WebResponseDTO result = CreateApiRequestBase("Group", $"/{groupId}/Member")
                .WithBody(new IdRequestDTO()
                {
                    IdentityId = identityId
                })
                .Post();

            if (result.IsError)
            {
                apiError = result.Error;
                return false;
            }

            return result.IsSuccess;
        }

        public bool RemoveUserFromGroup(Guid groupId, Guid identityId, out ErrorResultDTO apiError)
        {
            apiError = null;

            // The DELETE carries a body identifying the member, like the POST in AddUserToGroup.
            WebResponseDTO result = CreateApiRequestBase("Group", $"/{groupId}/Member")
                .WithBody(new IdRequestDTO()
                {
                    IdentityId = identityId
                })
                .Delete();

            if (result.IsError)
            {
                // Removing someone who is not a member counts as success. This makes the call
                // repeatable: an OPERATION error named ERR_GROUP_MEMBER_NOT_FOUND returns true
                // with apiError left null. Any other error returns false.
                var IGNORE_ERROR_CODE_ERR_GROUP_MEMBER_NOT_FOUND = result.Error.Type == "OPERATION" && result.Error.Name == "ERR_GROUP_MEMBER_NOT_FOUND";
                if (!IGNORE_ERROR_CODE_ERR_GROUP_MEMBER_NOT_FOUND)
                {
                    apiError = result.Error;
                    return false;
                }
            }

            return true;
        }
        #endregion

        // --------------- //
        #region HUB CORE //
        // --------------- //
        public HubResourceDTO GetHubData(Guid hubId, out ErrorResultDTO apiError)
        {
            apiError = null;

            // Hub details are read from the Resource module, not the Room module the other hub
            // calls use.
            WebResponseDTO<HubResourceDTO> result = CreateApiRequestBase("Resource", $"/{hubId}")
                .Get<HubResourceDTO>();

            if (result.IsError)
            {
                apiError = result.Error;
                return null;
            }

            return result.Data;
        }

        public Guid? GetHubOwner(Guid hubId, out ErrorResultDTO apiError)
        {
            // Delegates to GetHubData and passes its apiError through.
            var hub = GetHubData(hubId, out apiError);
            // HostId is returned only when no error was reported. A successful response with no
            // data also gives null.
            return apiError == null ? hub?.HostId : null;
        }

        /// <summary>
        /// templateId,parentGuid are optional null pointer, you can leave it default(Guid?).
        /// </summary>
        /// <param name="name"></param>
        /// <param name="asyncTaskId"></param>
        /// <param name="apiError"></param>
        /// <param name="templateId"></param>
        /// <param name="parentGuid"></param>
        /// <returns></returns>
        public Guid? CreateHub(string name, out Guid? asyncTaskId, out ErrorResultDTO apiError, Guid? templateId = null, Guid? parentGuid = null)
        {
            asyncTaskId = null;
            apiError = null;

            // Every new room is requested with Modules set to All. ParentId and TemplateId are
            // sent even when null.
            WebResponseDTO<CreateRoomResponseDTO> result = CreateApiRequestBase("Room")
                .WithBody(new CreateRoomRequestDTO()
                {
                    Name = name,
                    ParentId = parentGuid,
                    TemplateId = templateId,
                    Modules = "All"
                })
                .Post<CreateRoomResponseDTO>();

            if (result.IsError)
            {
                apiError = result.Error;
                return null;
            }

            // The room id and the asynchronous task id both come from the same response. Data is
            // not null-checked on success.
            asyncTaskId = result.Data.AsyncTaskId;

            return result.Data.Id;
        }

        public bool DeleteHub(Guid deletedHubId, out ErrorResultDTO apiError)
        {
            apiError = null;

            WebResponseDTO result = CreateApiRequestBase("Room", $"/{deletedHubId}")
                .Delete();

            if (result.IsError)
            {
                // Deleting a room that does not exist counts as success, so repeated deletes
                // return true without setting apiError. Any other error returns false.
                var IGNORE_ERROR_CODE_ERR_ROOM_NOT_FOUND = result.Error.Type == "OPERATION" && result.Error.Name == "ERR_ROOM_NOT_FOUND";

                if (!IGNORE_ERROR_CODE_ERR_ROOM_NOT_FOUND)
                {
                    apiError = result.Error;
                    return false;
                }
            }

            return true;
        }
        #endregion

        // ---------------- //
        #region HUB ADMIN //
        // ---------------- //

        public ICollection<AdminDTO> GetHubAdmins(Guid roomId, out ErrorResultDTO apiError)
        {
            apiError = null;

            // Lists a room's administrators.
            WebResponseDTO<GetRoomAdminResponseDTO> result = CreateApiRequestBase("Room", $"/{roomId}/Administrator")
                .Get<GetRoomAdminResponseDTO>();

            // Unlike most getters, an error does not cause an early return. The method still
            // returns any entries that came back, or an empty list, never null. Callers must check
            // apiError to notice a failure.
            if (result.IsError)
            {
                apiError = result.Error;
            }
            return result.Data?.Entries ?? new List<AdminDTO>(0);
        }

        public bool AddHubAdmin(Guid hubGuid, Guid adminGuid, out ErrorResultDTO apiError)
        {
            apiError = null;

            // The admin identity goes in the body. It is the same IdRequestDTO shape used for
            // group members.
            WebResponseDTO result = CreateApiRequestBase("Room", $"/{hubGuid}/Administrator")
                .WithBody(new IdRequestDTO()
                {
                    IdentityId = adminGuid
                })
                .Post();

            if (result.IsError)
            {
                apiError = result.Error;
            }

            // The return value comes from IsSuccess alone, while apiError is set only when IsError
            // is true.
            return result.IsSuccess;
        }

        public bool RemoveHubAdmin(Guid hubGuid, Guid adminGuid, out ErrorResultDTO apiError)
        {
            apiError = null;

            // Removal is a DELETE with the identity in the body, mirroring AddHubAdmin.
            WebResponseDTO result = CreateApiRequestBase("Room", $"/{hubGuid}/Administrator")
                .WithBody(new IdRequestDTO()
                {
                    IdentityId = adminGuid
                })
                .Delete();

            if (result.IsError)
            {
                apiError = result.Error;
            }

            return result.IsSuccess;
        }
        #endregion

        // ------------- //
        #region HUB USER //
        // ------------- //
        public ICollection<HubUserDTO> GetHubUsers(Guid hubId, out ErrorResultDTO apiError)
        {
            apiError = null;

            // The Identities route lists everyone in the hub. As with GetHubAdmins, errors still
            // yield a non-null, possibly empty list.
            WebResponseDTO<GetHubUserResponseDTO> result = CreateApiRequestBase("Room", $"/{hubId}/Identities")
                .Get<GetHubUserResponseDTO>();

            if (result.IsError)
            {
                apiError = result.Error;
            }
            return result.Data?.Entries ?? new List<HubUserDTO>(0);
        }

        /// <summary>
        /// you cannot update user to be owner role.
        /// </summary>
        /// <param name="hubId"></param>
        /// <param name="updatedUserRoles"></param>
        /// <param name="apiError"></param>
        /// <param name="failedUserManagersOrHubDesignerUpdates"></param>
        public void UpdateUserRoles(Guid hubId, DictionaryWithName<Guid, HubUserRoleDTO> updatedUserRoles, Dictionary<Guid, string> failedUserManagersOrHubDesignerUpdates ,out ErrorResultDTO apiError)
        {
            apiError = null;

            // Only the Data part of each dictionary value is sent. The dictionary keys and Names
            // are used afterwards to report failures.
            WebResponseDTO<UpdateHubAccessResponseDTO> result = CreateApiRequestBase("Room", $"/{hubId}/Roles")
                .WithBody(new UpdateHubAccessRequestDTO() { identities = updatedUserRoles.Values.Select(e => e.Data).ToList() })
                .Put<UpdateHubAccessResponseDTO>();

            // Processing continues after an error, so any per-identity results in the response are
            // still examined.
            if (result.IsError)
            {
                apiError = result.Error;
            }

            // The response reports a result per identity. Any result other than the exact string
            // Success counts as failed. For example, if A returns Success and B returns Denied,
            // only B is added, mapped to B's Name.
            if (result.Data != null && result.Data.identities != null && result.Data.identities.Count() > 0)
            {
                foreach (var identity in result.Data.identities)
                {
                    // if no success, we need to set back.
                    if (identity.result != "Success")
                    {
                        // Dictionary.Add throws if the id is already in the failure map, so
                        // callers should pass a map that does not yet contain these ids. The id
                        // must also be a key of updatedUserRoles.
                        failedUserManagersOrHubDesignerUpdates.Add(identity.id, updatedUserRoles[identity.id].Name);
                    }
                }
            }
        }

        #endregion

        // --------------- //
        #region HUB LOGO //
        // --------------- //

        public byte[] GetHubLogo(Guid hubGuid, out ErrorResultDTO apiError)
        {
            apiError = null;

            // This uses the untyped Get because the logo is binary.
            WebResponseDTO result = CreateApiRequestBase("Room", $"/{hubGuid}/Logo")
                .Get();

            if (result.IsError)
            {
                apiError = result.Error;
                // A failed fetch yields an empty array, not null, so an empty result can mean
                // either an error or no data.
                return new byte[0];
            }

            return result.BinaryData;
        }

        public bool ChangeHubLogo(Guid hubGuid, byte[] hubLogoData, out ErrorResultDTO apiError)
        {
            apiError = null;

            // The raw bytes are sent as the PUT body, with no wrapper DTO.
            var request = CreateApiRequestBase("Room", $"/{hubGuid}/Logo");
            request.WithBody(hubLogoData);
            var result = request.Put();

            if (result.IsError)
            {
                apiError = result.Error;
                return false;
            }
            return true;
        }

        public bool DeleteHubLogo(Guid hubGuid, out ErrorResultDTO apiError)
        {
            apiError = null;

            // Removes the logo with a DELETE. Failure yields false with apiError set.
            WebResponseDTO result = CreateApiRequestBase("Room", $"/{hubGuid}/Logo")
                .Delete();

            if (result.IsError)
            {
                apiError = result.Error;
                return false;
            }

            return true;
        }
        #endregion

        // ------------------ //
        #region HUB MODULES //
        // ------------------ //

        public ICollection<ModuleDTO> GetRoomModules(Guid hubId, out ErrorResultDTO apiError)
        {
            apiError = null;

            // Lists the room's modules. Errors still yield a non-null, possibly empty list.
            WebResponseDTO<GetRoomModulesResponseDTO> result = CreateApiRequestBase("Room", $"/{hubId}/Module")
                .Get<GetRoomModulesResponseDTO>();

            if (result.IsError)
            {
                apiError = result.Error;
            }
            return result.Data?.Entries ?? new List<ModuleDTO>(0);
        }

        /// <summary>
        /// make identity full access to everything, id can be user/group, id must be in hub already before calling this function.
        /// if identity has full module access, will return fasle.
        /// </summary>
        /// <param name="hubId"></param>
        /// <param name="identityId"></param>
        /// <param name="apiError"></param>
        /// <returns></returns>
        public bool GiveAllModuleAccess(Guid hubId, Guid identityId, out ErrorResultDTO apiError)
        {
            apiError = null;

            // The All segment addresses every module at once. Access and TemplateId are fixed
            // values, so this method cannot grant any other level.
            WebResponseDTO result = CreateApiRequestBase("Room", $"/{hubId}/Module/All/Access")
                .WithBody(new GiveAllModuleAccessRequestDTO()
                {
                    IdentityId = identityId,
                    Access = "Full",
                    TemplateId = "Viewer",
                })
                .Put();

            if (result.IsError)
            {
                apiError = result.Error;
            }
            // The outcome is IsSuccess. Per the summary above, an identity that already has full
            // access gets false.
            return result.IsSuccess;
        }
        #endregion

        // -------------- //
        #region HUB INFO //
        // -------------- //

        /// <summary>
        /// return epmty if failed
        /// </summary>
        /// <param name="hubGuid"></param>
        /// <param name="apiError"></param>
        /// <returns></returns>
        public string GetHubStatus(Guid hubGuid, out ErrorResultDTO apiError)
        {
            apiError = null;

            // Reads the room status. It returns an empty string on error and does not null-check
            // Data on success.
            WebResponseDTO<GetRoomIdStatusResponseDTO> result = CreateApiRequestBase("Room", $"/{hubGuid}/Status")
                .Get<GetRoomIdStatusResponseDTO>();

            if (result.IsError)
            {
                apiError = result.Error;
                return string.Empty;
            }

            return result.Data.status;
        }

        public bool UpdateNameInZalnomex(Guid hubGuid, string name, out ErrorResultDTO apiError)
        {
            apiError = null;

            // Only DefaultName is set, so this changes the room's default name.
            WebResponseDTO result = CreateApiRequestBase("Room", $"/{hubGuid}/Names")
                .WithBody(new UpdateRoomNamesRequestDTO() { DefaultName = name, })
                .Put();

            if (result.IsError)
            {
                apiError = result.Error;
                return false;
            }

            return result.IsSuccess;
        }

        public bool UpdateHubStatusInZalnomex(Guid hubGuid, string status, out ErrorResultDTO apiError)
        {
            apiError = null;

            // The status string is passed through unchanged, with no check against known values.
            WebResponseDTO result = CreateApiRequestBase("Room", $"/{hubGuid}/Status")
                .WithBody(new UpdateRoomStatusRequestDTO() { Status = status, })
                .Put();

            if (result.IsError)
            {
                apiError = result.Error;
                return false;
            }

            return result.IsSuccess;
        }

        public ICollection<WidgetDTO> GetDashboardWidgets(string moduleId, out ErrorResultDTO apiError)
        {
            apiError = null;

            // The module id is a string and is joined into the path by concatenation.
            WebResponseDTO<GetDashboardWidgetsResponseDTO> result = CreateApiRequestBase("RoomModule", "/" + moduleId + "/Widget")
                .Get<GetDashboardWidgetsResponseDTO>();

            if (result.IsError)
            {
                apiError = result.Error;
            }
            return result.Data?.Entries ?? new List<WidgetDTO>(0);
        }

        /// <summary>
        /// Get parentId for hub
        /// returns Guid.Empty if parent or hub not found.
        /// </summary>
        /// <param name="childHubName"></param>
        /// <param name="childGuid"></param>
        /// <param name="apiError"></param>
        /// <returns></returns>
        public Guid GetHubParent(string childHubName, Guid childGuid, out ErrorResultDTO apiError)
        {
            apiError = null;

            // A blank name returns Guid.Empty without any request, leaving apiError null.
            if (string.IsNullOrWhiteSpace(childHubName))
            {
                return Guid.Empty;
            }

            // The search is by name, which may match several rooms. The loop below picks the right
            // one by id.
            WebResponseDTO<GetHubsResponseDTO> result = CreateApiRequestBase("Search", "/Room")
                .WithBody(new GetHubsRequestDTO()
                {
                    name = childHubName ?? ""
                })
                .Post<GetHubsResponseDTO>();

            if (result.IsError)
            {
                apiError = result.Error;
                // default(Guid) is Guid.Empty, the same value as the not-found result, so apiError
                // is the only way to tell a failure apart.
                return default(Guid);
            }

            string childHubParentId = string.Empty;

            if (result.Data.entries != null)
            {
                // Entries are matched by comparing room.Id as a string to childGuid.ToString(),
                // which gives the lowercase hyphenated form. Rooms without a ParentId are skipped,
                // and if several match, the last one wins.
                foreach (var room in result.Data.entries)
                {
                    if (!string.IsNullOrEmpty(room.ParentId) && room.Id == childGuid.ToString())
                    {
                        childHubParentId = room.ParentId;
                    }
                }
            }

            // An empty or unparsable parent id falls back to Guid.Empty.
            return Guid.TryParse(childHubParentId, out Guid parentIdOut) ? parentIdOut : Guid.Empty;
        }
        #endregion

        // ------------------ //
        #region HUB SHARING //
        // ------------------ //

        /// <summary>
        /// Invite user/group to hub, identityId is user/group guid.
        /// note that the identity guid need to be in zalnomex cloud before attempting to invite to hub.
        /// </summary>
        /// <param name="hubId"></param>
        /// <param name="identityId"></param>
        /// <param name="apiError"></param>
        /// <returns></returns>
        public bool InviteToHub(Guid hubId, Guid identityId, out ErrorResultDTO apiError)
        {
            apiError = null;

            // A share links the hub, as the resource, to the identity.
            WebResponseDTO<CreateShareResponseDTO> result = CreateApiRequestBase("Share", "")
                .WithBody(new CreateShareRequestDTO()
                {
                    ResourceId = hubId,
                    IdentityId = identityId
                })
                .Post<CreateShareResponseDTO>();

            if (result.IsError)
            {
                // An existing share counts as success, so re-inviting returns true with apiError
                // null. Any other error returns false.
                var IGNORE_ERROR_CODE_ERR_SHARE_ALREADY_EXISTS = result.Error.Type == "OPERATION" && result.Error.Name == "ERR_SHARE_ALREADY_EXISTS";

                if (!IGNORE_ERROR_CODE_ERR_SHARE_ALREADY_EXISTS)
                {
                    apiError = result.Error;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// get share(s) of the hub of the identity
        /// </summary>
        /// <param name="hubId"></param>
        /// <param name="identityId"></param>
        /// <param name="apiError"></param>
        /// <returns></returns>
        public ICollection<ShareDTO> GetAllSharesOfUserOrGroup(Guid hubId, Guid identityId, out ErrorResultDTO apiError)
        {
            apiError = null;

            // Both ids go in the path, so the result is limited to this identity's shares on this
            // hub.
            WebResponseDTO<GetUserSharesResponseDTO> result = CreateApiRequestBase("Share", $"/{hubId}/{identityId}")
                .Get<GetUserSharesResponseDTO>();

            if (result.IsError)
            {
                // ERR_SHARE_NOT_FOUND means no shares. It leaves apiError null, and the method
                // returns an empty list. Other errors set apiError, but a list is still returned.
                var IGNORE_ERROR_CODE_ERR_SHARE_NOT_FOUND =
                    result.Error.Type == "OPERATION" && result.Error.Name == "ERR_SHARE_NOT_FOUND";

                if (!IGNORE_ERROR_CODE_ERR_SHARE_NOT_FOUND)
                {
                    apiError = result.Error;
                }
            }
            return result.Data?.Shares ?? new List<ShareDTO>(0);
        }

        public bool RemoveFromHub(string shareID, out ErrorResultDTO apiError)
        {
            apiError = null;

            // This takes the share id (a string, such as one from ShareDTO), not the hub or
            // identity id.
            WebResponseDTO result = CreateApiRequestBase("Share", "/" + shareID)
                .Delete();
            if (result.IsError)
            {
                apiError = result.Error;
            }
            return result.IsSuccess;
        }
        #endregion

        // -------------------- //
        #region ZALNOMEX ADMIN//
        // -------------------- //

        public Guid GetServiceAccountId(out ErrorResultDTO apiError)
        {
            apiError = null;

            // User/Me resolves to the account behind the current token, which is the service
            // account when using application tokens. It returns Guid.Empty on failure.
            var result = CreateApiRequestBase("User", "/Me")
                .Get<ServiceAccountDTO>();

            if (result.IsError)
            {
                apiError = result.Error;
            }

            return result.Data?.Id ?? Guid.Empty;
        }

        public Guid GetCompanyId(out ErrorResultDTO apiError)
        {
            apiError = null;

            // Walks from the current user to its main account's company. It returns Guid.Empty if
            // the call fails or returns no data.
            var result = CreateApiRequestBase("User", "")
                .OnRoute("/Me/Account/Main/Company")
                .Get<CompanyDTO>();

            if (result.IsError)
            {
                apiError = result.Error;
            }

            return result.Data?.Id ?? Guid.Empty;
        }
        #endregion

        // --------------------//
        #region ZALNOMEX USER//
        // --------------------//
        /// <summary>
        /// return new user id if created new user in zalnomex.
        /// </summary>
        /// <param name="isInternal"></param>
        /// <param name="email"></param>
        /// <param name="firstName"></param>
        /// <param name="lastName"></param>
        /// <param name="phone"></param>
        /// <param name="languageLocale"></param>
        /// <param name="apiError"></param>
        /// <returns></returns>
        public Guid CreateZalnomexUser(bool isInternal, string email, string firstName, string lastName, string phone, string languageLocale, out ErrorResultDTO apiError)
        {
            apiError = null;

            // isInternal selects the user type string Internal or External. On failure the result
            // is Guid.Empty, with apiError set when the server reported an error.
            WebResponseDTO<CreateUserResponseDTO> result = CreateApiRequestBase("User", "")
                .WithBody(new CreateUserRequestDTO()
                {
                    Type = isInternal ? "Internal" : "External",
                    Email = email,
                    FirstName = firstName,
                    LastName = lastName,
                    Phone = phone,
                    LanguageLocale = languageLocale
                })
                .Post<CreateUserResponseDTO>();

            if (result.IsError)
            {
                apiError = result.Error;
            }
            return result.Data?.Id ?? Guid.Empty;
        }

        public bool UpdateZalnomexUserAccountData(Guid userId, string email, string firstName, string lastName, string phone, out ErrorResultDTO apiError)
        {
            apiError = null;

            var request = CreateApiRequestBase("User", $"/{userId}");

            // Only non-null arguments are copied to the DTO. A null argument leaves that property
            // unassigned, while an empty string is still sent.
            var updateRequest = new UpdateUserAccountDataRequestDTO();
            if (email != null)
            {
                updateRequest.Email = email;
            }
            if (firstName != null)
            {
                updateRequest.FirstName = firstName;
            }
            if (lastName != null)
            {
                updateRequest.LastName = lastName;
            }
            if (phone != null)
            {
                updateRequest.Phone = phone;
            }

            WebResponseDTO result = request
                .WithBody(updateRequest)
                .Put();

            if (result.IsError)
            {
                apiError = result.Error;
                return false;
            }

            return true;
        }

        public bool UpdateUserLanguage(Guid userId, string locale, out ErrorResultDTO apiError)
        {
            apiError = null;
            // An empty or null locale returns false without a request and without setting
            // apiError.
            if (string.IsNullOrEmpty(locale))
            {
                return false;
            }

            WebResponseDTO result = CreateApiRequestBase("User", $"/{userId}/Language")
                .WithBody(new UpdateUserLanguageRequestDTO()
                {
                    Locale = locale
                })
                .Put();

            if (result.IsError)
            {
                apiError = result.Error;
                return false;
            }

            return true;
        }

        public List<LanguageDTO> GetLanguages(out ErrorResultDTO apiError)
        {
            apiError = null;

            // The response body is a bare list rather than a wrapper DTO.
            WebResponseDTO<List<LanguageDTO>> result = CreateApiRequestBase("Version", "/Languages")
                .Get<List<LanguageDTO>>();

            if (result.IsError)
            {
                apiError = result.Error;
            }

            // Data is returned even after an error, so the result may be null, and apiError must
            // be checked.
            return result.Data;
        }
        #endregion

        // ----------- //
        #region WIDGET// 
        // ----------- //
        /// <summary>
        /// identityId = user or group id in company that you want to give widget access.
        /// </summary>
        /// <param name="widgetId"></param>
        /// <param name="identityId"></param>
        /// <param name="apiError"></param>
        /// <returns></returns>
        public bool CreateWidgetAccess(Guid widgetId, Guid identityId, out ErrorResultDTO apiError)
        {
            apiError = null;

            // Grants the identity access to one widget.
            WebResponseDTO<CreateWidgetAccessResponseDTO> result = CreateApiRequestBase("Widget", $"/{widgetId}/Access")
                .WithBody(new CreateWidgetAccessRequestDTO()
                {
                    IdentityId = identityId,
                })
                .Post<CreateWidgetAccessResponseDTO>();

            if (result.IsError)
            {
                apiError = result.Error;
            }

            // Success is taken from the response body's Success flag, not from the HTTP outcome.
            // Missing data counts as false.
            return result.Data?.Success ?? false;
        }
        #endregion

        /// <summary>
        /// Every public call goes through here, so each request gets the freshly refreshed token.
        /// The route is applied only when a module is given. Callers that pass an empty route add
        /// their own with OnRoute afterwards.
        /// </summary>
        private ApiRequest CreateApiRequestBase(string module = "", string route = "")
        {
            // update token if necessary
            if (federatedAuthConfig != null)
            {
                // This runs before the token is read on the next line, so the request carries the
                // refreshed value.
                GetOrUpdateAccessToken();
            }

            // The federated settings are passed on as well. They are null for token-only clients.
            ApiRequest request = new ApiRequest(apiUrl, this.accessToken, federatedAuthConfig);
            if (!string.IsNullOrWhiteSpace(module))
            {
                request.OnModule(module);
                if (!string.IsNullOrWhiteSpace(route))
                {
                    request.OnRoute(route);
                }
            }
            return request;
        }

        private void GetOrUpdateAccessToken()
        {
            // A new provider is created on every refresh, so no provider state is kept between
            // requests.
            OpenIdProvider openIdProvider = new OpenIdProvider(this.Logger);
            if (!string.IsNullOrWhiteSpace(this.StorageManager.IdentityProviderAccessToken))
            {
                try
                {
                    // A stored token that validates is reused without contacting the provider. Any
                    // exception from validation, such as expiry, falls through to fetching a new
                    // token.
                    openIdProvider.ValidateToken(federatedAuthConfig.IdentityProviderSettings, this.StorageManager.IdentityProviderAccessToken);
                    // we can reuse the token as long as it is valid
                    this.accessToken = this.StorageManager.IdentityProviderAccessToken;
                    return;
                }
                catch
                {
                    // ignore this when the token is invalid or expired - we will just get another token this way
                }
            }
            // try to get the access token from the provider
            string accessToken = null;
            try
            {
                // The new token is stored only after it validates. If fetching throws, the local
                // value stays null and this.accessToken becomes null. If only validation throws,
                // the fetched token is still used for this request but is not stored.
                accessToken = openIdProvider.GetApplicationAccountToken(federatedAuthConfig.IdentityProviderSettings);
                openIdProvider.ValidateToken(federatedAuthConfig.IdentityProviderSettings ,accessToken);
                this.StorageManager.IdentityProviderAccessToken = accessToken;
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so the request goes ahead with whatever
                // token was obtained. The server's response then reports the problem.
                this.Logger.Error($"{ex.Message}");
            }
            this.accessToken = accessToken;
        }
    }
}

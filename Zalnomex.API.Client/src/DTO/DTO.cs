/*
 * Plain data shapes exchanged with a remote REST API: request classes are serialized to JSON
 * bodies, response classes are read back from JSON, and small entity classes nest inside both.
 * Request classes fix their wire names with Newtonsoft.Json JsonProperty attributes, so their C#
 * member names can change without changing the JSON. Classes without attributes go out under their
 * member names exactly as written. Several types use public fields rather than properties, which
 * Newtonsoft.Json reads and writes the same way. Classes without an access modifier are internal
 * and usable only inside this assembly.
 */
using Zalnomex.API.Client.Enum;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zalnomex.API.Client.DTO
{
    public class AdminDTO
    {
        public Guid Id { get; set; }
    }

    public class ApiUrlDTO
    {
        public String BaseUrl { get; set; }
    }

    public class CompanyDTO
    {
        public Guid Id;
    }

    /// <summary>
    /// Id and ParentId are strings here, so any text the service returns is accepted, whereas
    /// HubFullInfoDTO parses its Id as a Guid and fails to deserialize a value that is not in GUID
    /// format.
    /// </summary>
    class HubDTO
    {
        public String Id { get; set; }
        public String ParentId { get; set; }
    }

    public class DescriptionItemDTO
    {
        public String Name { get; set; }
        public String Lcid { get; set; }
    }

    public class DescriptionsDTO
    {
        public DescriptionItemDTO Current { get; set; }
        public List<DescriptionItemDTO> Translations { get; set; }
    }

    public class HubFullInfoDTO
    {
        public Guid Id { get; set; }
        public DescriptionsDTO Descriptions { get; set; }
        public String Status { get; set; }
        public String ParentId { get; set; }
        /// <summary>
        /// Identities reuses HubUserDTO, the same shape GetHubUserResponseDTO lists, so a change to
        /// that class changes both payloads.
        /// </summary>
        public List<HubUserDTO> Identities { get; set; }
    }

    public class GroupDTO
    {
        public Guid Id { get; set; }
        public String Name { get; set; }
        public String Description { get; set; }
        public Guid RoomId { get; set; }
        public List<GroupMemberDTO> Members { get; set; }
    }

    public class GroupMemberDTO
    {
        /// <summary>
        /// With Newtonsoft.Json's default case-insensitive name matching on read, a JSON "id" or
        /// "Id" fills this ID property.
        /// </summary>
        public Guid ID { get; set; }
        public String Kind { get; set; }
    }

    public class HubResourceDTO
    {
        public Guid Id { get; set; }
        public String Name { get; set; }
        public Guid HostId { get; set; }
        public Guid CreatorId { get; set; }
        public Guid EditorId { get; set; }
        public bool Room { get; set; }
    }

    public class HubUserDTO
    {
        public Guid Id { get; set; }
        public String DisplayName { get; set; }
        public String Description { get; set; }
        public String Kind { get; set; }
        public bool Enabled { get; set; }
        public bool Validated { get; set; }
        /// <summary>
        /// RoomRoles stays null when the JSON omits it, so readers must check it before
        /// enumerating.
        /// </summary>
        public List<String> RoomRoles { get; set; }
        public bool RoomAdmin { get; set; }
        public bool RoomOwner { get; set; }
    }

    /// <summary>
    /// The lowercase member names are the wire names: without attributes they serialize exactly as
    /// "id" and "roomRoles", so renaming them to PascalCase would change the JSON sent inside
    /// UpdateHubAccessRequestDTO.
    /// </summary>
    public class HubUserRoleDTO
    {
        public Guid id { get; set; }
        public List<String> roomRoles { get; set; }
    }

    public class LanguageDTO
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }

    public class ServiceAccountDTO
    {
        public Guid Id;
    }

    /// <summary>
    /// UserDTO uses public fields, and its non-nullable value fields fall back to their defaults
    /// (DateTime.MinValue for CreationDate, false for each flag) when the JSON leaves them out.
    /// </summary>
    public class UserDTO
    {
        public Guid UserId;
        public String Email;
        public String FirstName;
        public String LastName;
        public String Phone;
        public DateTime CreationDate;
        public bool Internal;
        public bool Admin;
        public bool Enabled;
        public bool Activated;
        public bool RoomCreator;
        public bool RoomTemplateCreator;
        public bool OutlookAccess;
        public bool OutlookSettingsAccess;
        public String Locale;
    }
    public class ShareDTO
    {
        public string ShareID;
        public string IdentityID;
        public string ResourceID;
    }
    public class ModuleDTO
    {
        public String Id { get; set; }
        public String Name { get; set; }
        /// <summary>
        /// Newtonsoft.Json's default enum handling reads either an enum name or its integer, and
        /// writes the integer unless a string enum converter is configured.
        /// </summary>
        public ModuleKind Type { get; set; }
    }
    public class WidgetDTO
    {
        public Guid Id { get; set; }
        public String LocalId { get; set; }
        public String Name { get; set; }
        public WidgetKind Type { get; set; }
    }

    /// <summary>
    /// ParentId and TemplateId are nullable, so leaving them unset writes JSON null under default
    /// serializer settings rather than a Guid value.
    /// </summary>
    public class CreateRoomRequestDTO
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("parentId")]
        public Guid? ParentId { get; set; }

        [JsonProperty("templateId")]
        public Guid? TemplateId { get; set; }

        /// <summary>
        /// Modules is a single string, not a list, so whatever format the caller builds goes out
        /// unchanged.
        /// </summary>
        [JsonProperty("modules")]
        public string Modules { get; set; }
    }

    public class GetBaseApiUrlRequestDTO
    {
        public ICollection<ApiUrlDTO> Entries { get; set; }
    }

    class GetHubsRequestDTO
    {
        /// <summary>
        /// The name defaults to a single space rather than null, so a request built without setting
        /// it still sends a non-empty "name".
        /// </summary>
        public string name { get; set; } = " ";
    }

    public class IdRequestDTO
    {
        [JsonProperty("identityId")]
        public Guid IdentityId { get; set; }
    }

    public class CreateShareRequestDTO
    {
        [JsonProperty("resourceId")]
        public Guid ResourceId { get; set; }

        [JsonProperty("identityId")]
        public Guid IdentityId { get; set; }
    }

    public class CreateGroupRequestDTO
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("roomId")]
        public Guid? RoomId { get; set; }
    }

    public class CreateUserRequestDTO
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("firstName")]
        public string FirstName { get; set; }

        [JsonProperty("lastName")]
        public string LastName { get; set; }

        [JsonProperty("phone")]
        public string Phone { get; set; }

        /// <summary>
        /// LanguageLocale goes out under the wire name "locale", the same name that
        /// UpdateUserLanguageRequestDTO and LocalizedValue use.
        /// </summary>
        [JsonProperty("locale")]
        public string LanguageLocale { get; set; }
    }

    public class CreateWidgetAccessRequestDTO
    {
        [JsonProperty("identityId")]
        public Guid IdentityId { get; set; }
    }

    public class GiveAllModuleAccessRequestDTO
    {
        [JsonProperty("identityId")]
        public Guid IdentityId { get; set; }

        /// <summary>
        /// Access and TemplateId are plain strings, unlike the Guid template id in
        /// CreateRoomRequestDTO, so no format check happens before sending.
        /// </summary>
        [JsonProperty("access")]
        public string Access { get; set; }

        [JsonProperty("templateId")]
        public string TemplateId { get; set; }
    }

    public class PutFieldValueRequestDTO
    {
        /// <summary>
        /// CompanyID and RoomID are both nullable; nothing in this class requires either one to be
        /// set.
        /// </summary>
        [JsonProperty("companyID")]
        public Guid? CompanyID { get; set; }

        [JsonProperty("roomID")]
        public Guid? RoomID { get; set; }

        [JsonProperty("localizedValues")]
        public List<LocalizedValue> LocalizedValues { get; set; }
    }

    public class LocalizedValue
    {
        [JsonProperty("locale")]
        public string Locale { get; set; }

        /// <summary>
        /// IndexValues is sent as "dataSet", so its C# and JSON names differ; search the JSON for
        /// "dataSet" when tracing this list.
        /// </summary>
        [JsonProperty("dataSet")]
        public List<IndexValue> IndexValues { get; set; }
    }

    public class IndexValue
    {
        [JsonProperty("index")]
        public Int32 Index { get; set; }

        /// <summary>
        /// Value is typed Object, so the runtime type decides the JSON: a string becomes a JSON
        /// string, an int 5 becomes 5, and a nested object becomes a JSON object.
        /// </summary>
        [JsonProperty("value")]
        public Object Value { get; set; }
    }

    public class SearchUserByEmailRequestDTO
    {
        [JsonProperty("emailAddress")]
        public string Email { get; set; }
    }

    class UpdateHubAccessRequestDTO
    {
        public List<HubUserRoleDTO> identities { get; set; }
    }

    public class UpdateRoomNamesRequestDTO
    {
        /// <summary>
        /// DefaultName is a public field, yet its JsonProperty attribute still applies and it is
        /// written as "defaultName".
        /// </summary>
        [JsonProperty("defaultName")]
        public string DefaultName;

        /// <summary>
        /// Newtonsoft.Json writes dictionary keys as strings, so Names holding key 1 with value
        /// "Main" goes out as {"1":"Main"}.
        /// </summary>
        [JsonProperty("names")]
        public Dictionary<int, string> Names { get; set; }
    }

    public class UpdateRoomStatusRequestDTO
    {
        [JsonProperty("status")]
        public string Status { get; set; }
    }

    class UpdateUserAccountDataRequestDTO
    {
        [JsonProperty("email")]
        public string Email { get; set; }

        [JsonProperty("firstName")]
        public string FirstName { get; set; }

        [JsonProperty("lastName")]
        public string LastName { get; set; }

        [JsonProperty("phone")]
        public string Phone { get; set; }
    }

    /// <summary>
    /// Every flag is a non-nullable bool, so each update sends all six flags plus UserId, and a
    /// flag left unset goes out as false.
    /// </summary>
    class UpdateUserAccountRightsRequestDTO
    {
        [JsonProperty("admin")]
        public bool Admin { get; set; }

        [JsonProperty("enabled")]
        public bool Enabled { get; set; }

        [JsonProperty("outlookAccess")]
        public bool OutlookAccess { get; set; }

        [JsonProperty("outlookSettingsAccess")]
        public bool OutlookSettingsAccess { get; set; }

        [JsonProperty("roomCreator")]
        public bool RoomCreator { get; set; }

        [JsonProperty("roomTemplateCreator")]
        public bool RoomTemplateCreator { get; set; }

        [JsonProperty("userId")]
        public Guid UserId { get; set; }
    }

    class UpdateUserLanguageRequestDTO
    {
        [JsonProperty("locale")]
        public string Locale { get; set; }
    }

    class CreateGroupResponseDTO
    {
        public Guid Id { get; set; }
    }
    class CreateRoomResponseDTO
    {
        public Guid Id { get; set; }
        /// <summary>
        /// AsyncTaskId is nullable and stays null when the response carries no task id, so callers
        /// can tell whether one came back.
        /// </summary>
        public Guid? AsyncTaskId { get; set; }
    }

    public class CreateShareResponseDTO
    {
        public Guid Id { get; set; }
        public string Tag { get; set; }
    }

    public class CreateUserResponseDTO
    {
        public Guid Id { get; set; }
        public bool UserCreated { get; set; }
        public bool AccountCreated { get; set; }
    }

    public class CreateWidgetAccessResponseDTO
    {
        public bool Success { get; set; }
    }

    public class GetAllHubsInfoResponseDTO
    {
        public List<HubFullInfoDTO> Rooms { get; set; }
    }

    public class GetAsyncTaskStatusResponseDTO
    {
        /// <summary>
        /// On read, Newtonsoft.Json matches JSON names case-insensitively by default, so this
        /// lowercase status is filled from "status" or "Status".
        /// </summary>
        public string status { get; set; }
    }

    public class GetDashboardWidgetsResponseDTO
    {
        public ICollection<WidgetDTO> Entries { get; set; }
    }

    class GetHubsResponseDTO
    {
        public List<HubDTO> entries { get; set; }
    }

    public class GetHubUserResponseDTO
    {
        public ICollection<HubUserDTO> Entries { get; set; }
    }

    public class GetResourceHostIdResponseDTO
    {
        public Guid HostId { get; set; }
    }

    public class GetRoomAdminResponseDTO
    {
        public ICollection<AdminDTO> Entries { get; set; }
    }

    public class GetRoomIdStatusResponseDTO
    {
        public string status { get; set; }
    }

    public class GetFieldIdResponseDTO
    {
        public Guid Id { get; set; }
    }

    public class GetRoomModulesResponseDTO
    {
        public ICollection<ModuleDTO> Entries { get; set; }
    }

    class GetUserGroupsResponseDTO
    {
        public List<GroupDTO> Entries { get; set; }
    }

    public class GetUserSharesResponseDTO
    {
        /// <summary>
        /// Shares is a field and, like the other collections here, stays null when the JSON lacks
        /// it.
        /// </summary>
        public ICollection<ShareDTO> Shares;
    }

    class GetUsersResponseDTO
    {
        public List<UserDTO> Accounts { get; set; }
    }

    class HubUserRoleUpdateResponseDTO
    {
        public Guid id { get; set; }
        /// <summary>
        /// result keeps the outcome text exactly as returned for the identity in id; nothing here
        /// interprets its values.
        /// </summary>
        public string result { get; set; }
    }

    public class SearchUserByEmailResponseDTO
    {
        public Guid UserId { get; set; }
    }

    class UpdateHubAccessResponseDTO
    {
        public List<HubUserRoleUpdateResponseDTO> identities { get; set; }
    }
}

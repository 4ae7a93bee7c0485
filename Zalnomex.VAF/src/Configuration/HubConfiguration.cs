/*
 * Describes the hub, hub user and hub user group sections of the settings, mapping vault object
 * types, properties and value lists to the roles and states the application works with.
 * HubConfiguration, HubUserConfiguration and HubGroupConfiguration each hold shared property
 * mappings plus a list of named rules. A user or group rule names an object type, filters for
 * choosing objects, and the properties that link those objects to hubs, users or groups. Both rule
 * types offer CopyExceptOptionalFilters, which returns a copy with an empty additional-filter set.
 * HubUserConfiguration also carries a conditional requirement that makes the user status section
 * mandatory once a user status property is chosen.
 */
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Zalnomex.VAF.Configuration
{
    // Classes for user and user group creation or update
    [DataContract]
    public class CreateOrUpdateUserRule
    {
        /// <summary>
        /// The rules list's NameMember points here, so this is the rule's display name; it is
        /// optional, so a rule may have no name.
        /// </summary>
        [DataMember(Order = 1)]
        [JsonConfEditor(Label = "Rule", IsRequired = false, HelpTextResourceId = "HelpText_UserRuleName")]
        public string Name { get; set; }
        /// <summary>
        /// An object type must be chosen, because both AllowEmpty = false and Required = true
        /// reject an empty value.
        /// </summary>
        [DataMember(Order = 2)]
        [MFObjType(AllowEmpty = false, Required = true)]
        [JsonConfEditor(Label = "Object Type", IsRequired = true, HelpTextResourceId = "HelpText_OTHubUser")]
        public MFIdentifier OTHubUser { get; set; }
        /// <summary>
        /// Optional, unlike the internal user filter below; this is the only member that
        /// CopyExceptOptionalFilters resets.
        /// </summary>
        [DataMember(Order = 3)]
        [JsonConfEditor(Label = "Additional Filters", HelpTextResourceId = "HelpText_AdditionalFiltersUser")]
        public SearchConditionsJA OptionalFilters { get; set; }
        /// <summary>
        /// Required. CopyExceptOptionalFilters passes this same object to the copy, so the copy and
        /// the original share one condition set.
        /// </summary>
        [DataMember(Order = 4)]
        [JsonConfEditor(Label = "Internal User Filter", IsRequired = true, HelpTextResourceId = "HelpText_ConditionForInternalUser")]
        public SearchConditionsJA ConditionForInternalUser { get; set; }
        /// <summary>
        /// Hidden from the editor but still serialized and carried over by
        /// CopyExceptOptionalFilters; when it is set, it must name a boolean property.
        /// </summary>
        [DataMember(Order = 5)]
        [MFPropertyDef(AllowEmpty = true, Required = false, Datatypes = new[] { MFDataType.MFDatatypeBoolean })]
        [JsonConfEditor(Hidden = true, Label = "Active User", IsRequired = false, HelpTextResourceId = "HelpText_ActiveUserProperty")]
        public MFIdentifier UserEnabledProperty { get; set; }
        /// <summary>
        /// Of the four multi-select role properties in this rule, this is the only one that must be
        /// set.
        /// </summary>
        [DataMember(Order = 6)]
        [MFPropertyDef(AllowEmpty = false, Required = true, Datatypes = new[] { MFDataType.MFDatatypeMultiSelectLookup })]
        [JsonConfEditor(Label = "Invited Users", IsRequired = true, HelpTextResourceId = "HelpText_HubUsersProperty")]
        public MFIdentifier HubInvitedUsersProperty { get; set; }
        /// <summary>
        /// This property and the next two are optional multi-select lookups, and an empty value is
        /// accepted.
        /// </summary>
        [DataMember(Order = 7)]
        [MFPropertyDef(AllowEmpty = true, Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiSelectLookup })]
        [JsonConfEditor(Label = "Hub Designers", IsRequired = false, HelpTextResourceId = "HelpText_HubDesignersProperty")]
        public MFIdentifier HubDesignersProperty { get; set; }
        [DataMember(Order = 8)]
        [MFPropertyDef(AllowEmpty = true, Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiSelectLookup })]
        [JsonConfEditor(Label = "User Managers", IsRequired = false, HelpTextResourceId = "HelpText_UserManagersProperty")]
        public MFIdentifier UserManagersProperty { get; set; }
        [DataMember(Order = 9)]
        [MFPropertyDef(AllowEmpty = true, Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiSelectLookup })]
        [JsonConfEditor(Label = "Hub Admins", IsRequired = false, HelpTextResourceId = "HelpText_HubAdminUsersProperty")]
        public MFIdentifier HubAdminProperty { get; set; }

        /// <summary>
        /// Returns a shallow copy in which every other member points to the same MFIdentifier or
        /// SearchConditionsJA object as this rule, so changing one of those objects through the
        /// copy also changes the original. Only OptionalFilters gets a new, empty
        /// SearchConditionsJA, so filters added to the copy's set do not reach the original's.
        /// </summary>
        public CreateOrUpdateUserRule CopyExceptOptionalFilters()
        {
            // A member added to the class must also be listed here, or the copy leaves it at its
            // default.
            var copy = new CreateOrUpdateUserRule
            {
                Name = Name,
                OTHubUser = OTHubUser,
                OptionalFilters = new SearchConditionsJA(),
                ConditionForInternalUser = ConditionForInternalUser,
                UserEnabledProperty = UserEnabledProperty,
                HubInvitedUsersProperty = HubInvitedUsersProperty,
                HubDesignersProperty = HubDesignersProperty,
                UserManagersProperty = UserManagersProperty,
                HubAdminProperty = HubAdminProperty
            };

            return copy;
        }
    }

    /// <summary>
    /// A named rule for user group objects, made of an object type, optional filters, and lookup
    /// properties that tie groups to hubs and to users.
    /// </summary>
    [DataContract]
    public class CreateOrUpdateUserGroupRule
    {
        /// <summary>
        /// Shown as the rule's name in the group rules list through its NameMember; it may be left
        /// blank.
        /// </summary>
        [DataMember(Order = 1)]
        [JsonConfEditor(Label = "Rule", IsRequired = false, HelpTextResourceId = "HelpText_UserGroupRuleName")]
        public string Name { get; set; }

        /// <summary>
        /// A required object type that may not be empty.
        /// </summary>
        [DataMember(Order = 2)]
        [MFObjType(AllowEmpty = false, Required = true)]
        [JsonConfEditor(Label = "Object Type", IsRequired = true, HelpTextResourceId = "HelpText_OTUserGroup")]
        public MFIdentifier OTUserGroup { get; set; }
        [DataMember(Order = 3)]
        [JsonConfEditor(Label = "Additional Filters", HelpTextResourceId = "HelpText_AdditionalFiltersUserGroup")]
        public SearchConditionsJA OptionalFilters { get; set; }

        /// <summary>
        /// A single-select lookup, unlike the multi-select properties below; it is optional.
        /// </summary>
        [DataMember(Order = 4)]
        [MFPropertyDef(AllowEmpty = true, Required = false, Datatypes = new[] { MFDataType.MFDatatypeLookup })]
        [JsonConfEditor(Label = "Hub Selector for Hub-Specific Groups", HelpTextResourceId = "HelpText_HubSelectorForHubGroup")]
        public MFIdentifier HubSelectorForHubGroup { get; set; }
        /// <summary>
        /// An optional multi-select lookup; the two properties after it are required.
        /// </summary>
        [DataMember(Order = 5)]
        [MFPropertyDef(AllowEmpty = true, Required = false, Datatypes = new[] { MFDataType.MFDatatypeMultiSelectLookup })]
        [JsonConfEditor(Label = "Hub-Specific Groups in Hub", HelpTextResourceId = "HelpText_HubGroupPropertyForHubs")]
        public MFIdentifier HubGroupPropertyForHubs { get; set; }
        /// <summary>
        /// This property and the next one must both be set, and each must be a multi-select lookup.
        /// </summary>
        [DataMember(Order = 6)]
        [MFPropertyDef(AllowEmpty = false, Required = true, Datatypes = new[] { MFDataType.MFDatatypeMultiSelectLookup })]
        [JsonConfEditor(Label = "Organization-Level Groups in Hub", IsRequired = true, HelpTextResourceId = "HelpText_CompanyGroupPropertyForHubs")]
        public MFIdentifier GroupPropertyForHubs { get; set; }
        [DataMember(Order = 7)]
        [MFPropertyDef(AllowEmpty = false, Required = true, Datatypes = new[] { MFDataType.MFDatatypeMultiSelectLookup })]
        [JsonConfEditor(Label = "Belongs to User Group", IsRequired = true, HelpTextResourceId = "HelpText_GroupPropertyForUsers")]
        public MFIdentifier GroupPropertyForUsers { get; set; }

        /// <summary>
        /// Works the same way as the user rule's copy: members are shared by reference and only
        /// OptionalFilters is replaced with a new, empty set. This rule has no internal-user
        /// condition to carry over.
        /// </summary>
        public CreateOrUpdateUserGroupRule CopyExceptOptionalFilters()
        {
            // A member added to the class must also be listed here, or the copy leaves it at its
            // default.
            var copy = new CreateOrUpdateUserGroupRule
            {
                Name = Name,
                OTUserGroup = OTUserGroup,
                HubSelectorForHubGroup = HubSelectorForHubGroup,
                HubGroupPropertyForHubs = HubGroupPropertyForHubs,
                GroupPropertyForHubs = GroupPropertyForHubs,
                GroupPropertyForUsers = GroupPropertyForUsers,
                OptionalFilters = new SearchConditionsJA()
            };

            return copy;
        }
    }

    /// <summary>
    /// Maps the hub object's properties and status values, and holds the rules for creating or
    /// updating hubs.
    /// </summary>
    [DataContract]
    public class HubConfiguration
    {
        /// <summary>
        /// Must name a text property; it sets neither Required nor AllowEmpty.
        /// </summary>
        [DataMember(Order = 0)]
        [JsonConfEditor(Label = "Hub URL", HelpTextResourceId = "HelpText_HubUrlProperty")]
        [MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeText })]
        public MFIdentifier HubUrlProperty { get; set; }

        /// <summary>
        /// Required, and accepts either a single-select or a multi-select lookup.
        /// </summary>
        [DataMember(Order = 1)]
        [MFPropertyDef(AllowEmpty = false, Required = true, Datatypes = new[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup })]
        [JsonConfEditor(Label = "Template Selector", HelpTextResourceId = "HelpText_HubTemplateSelectorProperty")]
        public MFIdentifier HubTemplateSelectorProperty { get; set; }


        /// <summary>
        /// Accepts only a single-select lookup.
        /// </summary>
        [DataMember(Order = 3)]
        [JsonConfEditor(Label = "Hub Status", HelpTextResourceId = "HelpText_HubStatusProperty")]
        [MFPropertyDef(Datatypes = new[] { MFDataType.MFDatatypeLookup })]
        public MFIdentifier HubStatusProperty { get; set; }

        /// <summary>
        /// Optional, and accepts either lookup kind.
        /// </summary>
        [DataMember(Order = 4)]
        [JsonConfEditor(Label = "Hub Logo", HelpTextResourceId = "HelpText_HubLogoProperty")]
        [MFPropertyDef(AllowEmpty = true, Required = false, Datatypes = new[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup })]
        public MFIdentifier HubLogoProperty { get; set; }

        /// <summary>
        /// A required section that names the status list and the three hub status items chosen from
        /// it.
        /// </summary>
        [DataMember(Order = 5)]
        [JsonConfEditor(Label = "Hub Status List Settings", IsRequired = true, HelpTextResourceId = "HelpText_HubStatusConfiguration")]
        public HubStatusConfiguration HubStatusConfiguration { get; set; }

        /// <summary>
        /// Starts as an empty list. In the editor, ChildName labels each entry "Rule" and
        /// NameMember shows each entry's Name.
        /// </summary>
        [DataMember(Order = 6)]
        [JsonConfEditor(Label = "Rules for Hub Creation or Update", ChildName = "Rule", NameMember = "Name", IsRequired = true, HelpTextResourceId = "HelpText_CreateOrUpdateHubRules")]
        public List<CreateOrUpdateHubRule> CreateOrUpdateRules { get; set; } = new List<CreateOrUpdateHubRule>();
    }

    /// <summary>
    /// RefMember ties the item pickers below to the value list chosen in HubStatusList, so the
    /// items offered come from that list.
    /// </summary>
    [DataContract]
    [MFValueList(RefMember="HubStatusList")]
    public class HubStatusConfiguration
    {
        /// <summary>
        /// Names the list from which the active, design and inactive items below are chosen.
        /// </summary>
        [MFValueList]
        [JsonConfEditor(Label = "Hub Status List", HelpTextResourceId = "HelpText_HubStatusList")]
        [DataMember]
        public MFIdentifier HubStatusList { get; set; }
        /// <summary>
        /// This item and the two that follow may not be left empty.
        /// </summary>
        [DataMember]
        [MFValueListItem(AllowEmpty = false, Validate = false)]
        [JsonConfEditor(Label = "Active Status", HelpTextResourceId = "HelpText_HubStatusActive")]
        public MFIdentifier HubActiveStatus { get; set; }
        [DataMember]
        [MFValueListItem(AllowEmpty = false, Validate = false)]
        [JsonConfEditor(Label = "Design Status", HelpTextResourceId = "HelpText_HubStatusDesign")]
        public MFIdentifier HubDesignStatus { get; set; }
        [DataMember]
        [MFValueListItem(AllowEmpty = false, Validate = false)]
        [JsonConfEditor(Label = "Inactive Status", HelpTextResourceId = "HelpText_HubStatusInactive")]
        public MFIdentifier HubDisabledStatus { get; set; }
    }

    /// <summary>
    /// Holds the group description mapping and the rules for user groups; AppConfiguration marks
    /// this section as not required.
    /// </summary>
    [DataContract]
    public class HubGroupConfiguration
    {
        /// <summary>
        /// An optional text property.
        /// </summary>
        [DataMember(Order = 1)]
        [JsonConfEditor(Label = "Group Description", IsRequired = false, HelpTextResourceId = "HelpText_UserGroupDescription")]
        [MFPropertyDef(Required = false, AllowEmpty = true, Datatypes = new[] { MFDataType.MFDatatypeText })]
        public MFIdentifier GroupDescriptionProperty { get; set; }
        
        /// <summary>
        /// Unlike the hub and user rule lists, this list has no initializer, so a new instance
        /// holds null until rules are deserialized or assigned. Code that reads it must allow for
        /// null.
        /// </summary>
        [DataMember(Order = 2)]
        [JsonConfEditor(Label = "Rules for User Group Creation or Update", ChildName = "Rule", HelpTextResourceId = "HelpText_CreateOrUpdateUserGroupRules", NameMember = "Name")]
        public List<CreateOrUpdateUserGroupRule> CreateOrUpdateRules { get; set; }
    }

    /// <summary>
    /// Maps user object properties such as name, contact details, internal flag, status and
    /// language, and holds the user rules.
    /// </summary>
    [DataContract]
    public class HubUserConfiguration
    {
        /// <summary>
        /// The email address, first name and last name mappings are required text properties; the
        /// phone mapping below is optional.
        /// </summary>
        [DataMember(Order = 3)]
        [JsonConfEditor(Label = "Email Address", HelpTextResourceId = "HelpText_EmailAddressProperty")]
        [MFPropertyDef(Required = true, Datatypes = new[] { MFDataType.MFDatatypeText })]
        public MFIdentifier EmailAddressProperty { get; set; }
        [DataMember(Order = 4)]
        [JsonConfEditor(Label = "First Name", HelpTextResourceId = "HelpText_FirstNameProperty")]
        [MFPropertyDef(Required = true, Datatypes = new[] { MFDataType.MFDatatypeText })]
        public MFIdentifier FirstNameProperty { get; set; }
        [DataMember(Order = 5)]
        [JsonConfEditor(Label = "Last Name", HelpTextResourceId = "HelpText_LastNameProperty")]
        [MFPropertyDef(Required = true, Datatypes = new[] { MFDataType.MFDatatypeText })]
        public MFIdentifier LastNameProperty { get; set; }
        [DataMember(Order = 6)]
        [JsonConfEditor(Label = "Phone Number", IsRequired = false, HelpTextResourceId = "HelpText_PhoneProperty")]
        [MFPropertyDef(Required = false, AllowEmpty = true, Datatypes = new[] { MFDataType.MFDatatypeText })]
        public MFIdentifier PhoneProperty { get; set; }

        /// <summary>
        /// An optional boolean property.
        /// </summary>
        [DataMember(Order = 7)]
        [JsonConfEditor(Label = "Internal User Type", IsRequired = false, HelpTextResourceId = "HelpText_InternalUserType")]
        [MFPropertyDef(Required = false, AllowEmpty = true, Datatypes = new[] { MFDataType.MFDatatypeBoolean })]
        public MFIdentifier InternalStatus { get; set; }
        /// <summary>
        /// Setting this property makes UserStatusConfiguration required through
        /// UserStatusListRequired below.
        /// </summary>
        [DataMember(Order = 8)]
        [JsonConfEditor(Label = "User Status in M-Files Zalnomex", IsRequired = false, HelpTextResourceId = "HelpText_ActivityStatus")]
        [MFPropertyDef(AllowEmpty = true, Required = false, Datatypes = new[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup })]
        public MFIdentifier ActivityStatus { get; set; }
        /// <summary>
        /// Required only when UserStatusListRequired reports a requirement, which happens when
        /// ActivityStatus is set; if ActivityStatus is empty, this section may stay blank.
        /// </summary>
        [DataMember(Order = 9)]
        [JsonConfEditor(Label = "Settings for User Status List", HelpTextResourceId = "HelpText_UserStatusConfiguration")]
        [MFiles.VAF.Configuration.Validation.RequireWhen(true, typeof(UserStatusListRequired))]
        public UserStatusConfiguration UserStatusConfiguration { get; set; }
        /// <summary>
        /// An optional lookup property of either kind.
        /// </summary>
        [DataMember(Order = 10)]
        [JsonConfEditor(Label = "Language in M-Files Zalnomex", IsRequired = false, HelpTextResourceId = "HelpText_LanguageInZalnomex")]
        [MFPropertyDef(AllowEmpty = true, Required = false, Datatypes = new[] { MFDataType.MFDatatypeLookup, MFDataType.MFDatatypeMultiSelectLookup })]
        public MFIdentifier ProfileLanguage { get; set; }

        /// <summary>
        /// Order 20 places this list after every other member of the section. It starts empty and
        /// is required.
        /// </summary>
        [DataMember(Order = 20)]
        [JsonConfEditor(Label = "Rules for User Creation or Update", ChildName = "Rule", IsRequired = true, HelpTextResourceId = "HelpText_CreateOrUpdateUserRules", NameMember = "Name")]
        public List<CreateOrUpdateUserRule> CreateOrUpdateRules { get; set; } = new List<CreateOrUpdateUserRule>();

        /// <summary>
        /// The condition named in the RequireWhen attribute above. Description gives the
        /// condition's text, JsPath points the editor at the ActivityStatus sibling, and IsRequired
        /// applies the same test to the configuration object itself.
        /// </summary>
        class UserStatusListRequired : MFiles.VAF.Configuration.Validation.IConditionalRequirement
        {
            public string Description => "'User Status in M-Files Zalnomex' is set";

            public string JsPath
            {
                get
                    // Explanation of path: 
                    // .parent - up one level from last point (the validator, 'this'), to the object containing this and other properties of HubUserConfiguration
                    // .children/_children - gets array of child properties of the object.
                    // {.key == 'ActivityStatus' && .value} - a condition. select the item that matches this condition. 
                    // Note also that conditions are scoped to 'current path' so .key is referring to the child, not the property we are actually validating.
                    => ".parent._children{.key == 'ActivityStatus' && .value }";
            }

            /// <summary>
            /// For example, a HubUserConfiguration whose ActivityStatus is null gives false, and
            /// one with any identifier there gives true. A value that is not a
            /// HubUserConfiguration, including null, turns into null through as, so ?. yields null
            /// and the result is false.
            /// </summary>
            public bool IsRequired(object value)
            {
                // Using object as the parameter type requires that we cast. Other option is to use <T> version of interface.
                return (value as HubUserConfiguration)?.ActivityStatus != null;
            }
        }
    }
}

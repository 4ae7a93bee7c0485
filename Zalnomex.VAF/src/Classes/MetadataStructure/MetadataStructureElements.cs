/*
 * Defines every element of the plugin's metadata structure, keyed by alias: Aliases holds the
 * alias strings, and MetadataStructureElements builds static dictionaries of object types, value
 * lists, property definitions, lookups, lookup filters and two class sets. Lookups name their
 * target object type or value list by alias, and class entries reuse the PropDefs and
 * LookupPropDefs entries by indexing those dictionaries. Static initializers run in textual order,
 * so PropDefs and LookupPropDefs must stay above MinimalClasses and FullClasses; otherwise the
 * class dictionaries index a null field and throw during type initialization. A duplicate key in
 * any collection initializer throws ArgumentException there too.
 */
using System.Collections.Generic;
using MFiles.VAF.Configuration;
using MFilesAPI;

namespace Zalnomex.VAF.Classes.MetadataStructure
{
    /// <summary>
    /// Each alias is a public static string with an OT, VL, PD or CL prefix for its element kind.
    /// The same string is both the dictionary key and the alias argument of the element it names,
    /// so one constant keeps them in step. The fields are not readonly, and the dictionaries copy
    /// the key when they are built. An assignment made after MetadataStructureElements is
    /// initialized therefore leaves its dictionaries keyed by the old value.
    /// </summary>
    public static class Aliases
    {
        // object type aliases
        public static string OTHub = "OT.M-FilesPluginForZalnomex.Hub";
        /// <summary>
        /// The Hub Template object type passes PDHubTemplateDefault as its default property alias
        /// and null as its last argument, as Hub does. The Zalnomex User and User Group types pass
        /// their lookup's display name in that position instead.
        /// </summary>
        public static string OTHubTemplate = "OT.M-FilesPluginForZalnomex.HubTemplate";
        /// <summary>
        /// Target of four multi-select lookups: Hub Admin Users, Hub User Managers, Hub Designers
        /// and Zalnomex Users to Invite.
        /// </summary>
        public static string OTZalnomexUser = "OT.M-FilesPluginForZalnomex.ZalnomexUser";
        /// <summary>
        /// Target of the two group invite lookups and of Belongs to Zalnomex user group. It is an
        /// optional object type, and only FullClasses defines a class for it.
        /// </summary>
        public static string OTZalnomexUserGroup = "OT.M-FilesPluginForZalnomex.ZalnomexUserGroup";

        // value list aliases
        public static string VLHubStatus = "VL.M-FilesPluginForZalnomex.ValueListHubStatus";
        /// <summary>
        /// This value list is created with an empty item list, unlike Hub Status (Active, Inactive,
        /// Design) and User Status. The Language in Zalnomex lookup targets it.
        /// </summary>
        public static string VLMFilesZalnomexLanguage = "VL.M-FilesPluginForZalnomex.ValueListM-FilesZalnomexLanguage";
        /// <summary>
        /// Four items are given for this list. The lookup that targets it is keyed
        /// PDLookupActivityStatus, displayed as Zalnomex User Status, and sits only on the full
        /// Zalnomex User class.
        /// </summary>
        public static string VLUserStatus = "VL.M-FilesPluginForZalnomex.ValueListUserStatus";

        // property definition aliases - default
        public static string PDHubDefault = "PD.M-FilesPluginForZalnomex.Hub";
        /// <summary>
        /// Used twice: as the Hub Template object type's default property alias and as the key of
        /// the single-select Hub Template lookup. The Hub class carries that lookup in both class
        /// sets.
        /// </summary>
        public static string PDHubTemplateDefault = "PD.M-FilesPluginForZalnomex.HubTemplate";
        /// <summary>
        /// Also the lookup named "Zalnomex Users to Invite". Both Hub classes and the full Zalnomex
        /// User Group class use it.
        /// </summary>
        public static string PDZalnomexUserDefault = "PD.M-FilesPluginForZalnomex.ZalnomexUser";
        /// <summary>
        /// Also the lookup "Belongs to Zalnomex user group", a multi-select on the user group object
        /// type. Only the full Zalnomex User class uses it, because the group type is optional.
        /// </summary>
        public static string PDZalnomexUserGroupDefault = "PD.M-FilesPluginForZalnomex.ZalnomexUserGroup";

        // property definition aliases - mandatory
        public static string PDZalnomexID = "PD.M-FilesPluginForZalnomex.TextZalnomexID";
        /// <summary>
        /// The only PropDefs entry with MFContentTypeURL; every other text definition there uses
        /// MFContentTypeGeneric.
        /// </summary>
        public static string PDHubURL = "PD.M-FilesPluginForZalnomex.TextHubURL";
        /// <summary>
        /// Hub is the only class whose third ClassInformation argument is an alias, this one, and
        /// whose required first property is this definition. The other classes pass 0 there and
        /// start with an inline Name or title text definition.
        /// </summary>
        public static string PDHubName = "PD.M-FilesPluginForZalnomex.TextHubName";
        /// <summary>
        /// Email, first and last name are required on the Zalnomex User class in both class sets.
        /// </summary>
        public static string PDEmailAddress = "PD.M-FilesPluginForZalnomex.TextEmailAddress";
        /// <summary>
        /// On the Zalnomex User class in both sets, this follows Email Address and precedes Last
        /// Name, all three marked true in AssociatedProperty.
        /// </summary>
        public static string PDFirstName = "PD.M-FilesPluginForZalnomex.TextFirstName";
        /// <summary>
        /// Like First Name, this is a plain text definition with generic content type and appears
        /// only on the Zalnomex User classes.
        /// </summary>
        public static string PDLastName = "PD.M-FilesPluginForZalnomex.TextLastName";
        /// <summary>
        /// The only Boolean definition in PropDefs, displayed as Is Zalnomex Internal User. It is
        /// optional on the Zalnomex User class in both sets yet listed among the mandatory property
        /// definitions.
        /// </summary>
        public static string PDInternalUserRule = "PD.M-FilesPluginForZalnomex.BoolInternaUser";

        // property definition aliases - optional
        public static string PDPhoneNumber = "PD.M-FilesPluginForZalnomex.TextPhoneNumber";
        /// <summary>
        /// An optional text definition, placed only on the full Zalnomex User Group class, right
        /// after Zalnomex ID.
        /// </summary>
        public static string PDZalnomexUserGroupDescription = "PD.M-FilesPluginForZalnomex.TextZalnomexUserGroupDescription";

        // lookup definition aliases - mandatory
        public static string PDLookupHubStatus = "PD.M-FilesPluginForZalnomex.LookupHubStatus";

        // lookup definition aliases - optional
        public static string PDLookupHubAdminUsers = "PD.M-FilesPluginForZalnomex.LookupHubAdminUsers";
        /// <summary>
        /// Like Hub Admin Users and Hub Designers, this is a multi-select lookup on Zalnomex Users
        /// that only the full Hub class carries.
        /// </summary>
        public static string PDLookupHubUserManagers = "PD.M-FilesPluginForZalnomex.LookupHubUserManagers";
        /// <summary>
        /// Multi-select on Zalnomex Users; in the full Hub class it comes after User Managers and
        /// before the two group invite lookups.
        /// </summary>
        public static string PDLookupHubDesigners = "PD.M-FilesPluginForZalnomex.LookupHubDesigners";
        /// <summary>
        /// A single-select lookup on the Hub object type itself, so one Hub can point to another.
        /// Only the full Hub class carries it.
        /// </summary>
        public static string PDLookupParentHub = "PD.M-FilesPluginForZalnomex.LookupParentHub";
        /// <summary>
        /// The only lookup that names no alias as its target and passes 0 rather than -1 as its
        /// fifth argument. It is the last property of the full Hub class.
        /// </summary>
        public static string PDLookupHubLogo = "PD.M-FilesPluginForZalnomex.LookupHubLogo";
        /// <summary>
        /// A single-select lookup on the language value list, which is created with an empty item
        /// list.
        /// </summary>
        public static string PDLookupLanguageInZalnomex = "PD.M-FilesPluginForZalnomex.LookupLanguageInZalnomex";
        /// <summary>
        /// A single-select lookup on the User Status list, displayed as Zalnomex User Status and
        /// placed last on the full Zalnomex User class.
        /// </summary>
        public static string PDLookupActivityStatus = "PD.M-FilesPluginForZalnomex.LookupActivityStatus";

        /// <summary>
        /// A single-select Hub lookup, placed only on the full Zalnomex User Group class. The
        /// filters on the two invite lookups depend on it.
        /// </summary>
        public static string PDLookupHubSelectorForHubGroup = "PD.M-FilesPluginForZalnomex.LookupHubSelectorForHubGroup";
        /// <summary>
        /// A multi-select on Zalnomex User Groups, displayed as Hub-Specific Groups for Hubs and
        /// placed on the full Hub class. Its filter, keyed by this alias, tests the Hub selector
        /// with LookupIsNotEmpty.
        /// </summary>
        public static string PDLookupHubGroupsToInvite = "PD.M-FilesPluginForZalnomex.LookupHubGroupsToInvite";
        /// <summary>
        /// Displayed as Company Groups for Hubs. Its filter tests the same Hub selector with
        /// LookupIsEmpty. A selector is either empty or set, so a given group satisfies exactly one
        /// of the two filters.
        /// </summary>
        public static string PDLookupCompanyGroupsToInvite = "PD.M-FilesPluginForZalnomex.LookupCompanyGroupsToInvite";

        // class aliases
        public static string CLHub = "CL.M-FilesPluginForZalnomex.Hub";
        /// <summary>
        /// Hub Template has the same two properties in both class sets: a required inline Name or
        /// title text definition and an optional Zalnomex ID.
        /// </summary>
        public static string CLHubTemplate = "CL.M-FilesPluginForZalnomex.HubTemplate";
        /// <summary>
        /// The minimal Zalnomex User class has six properties, four of them marked true. The full
        /// class adds Phone Number, Belongs to Zalnomex user group and Zalnomex User Status, for
        /// nine.
        /// </summary>
        public static string CLZalnomexUser = "CL.M-FilesPluginForZalnomex.ZalnomexUser";
        /// <summary>
        /// Present only in FullClasses, so MinimalClasses[CLZalnomexUserGroup] throws
        /// KeyNotFoundException. The full class holds Name or title, Zalnomex ID, the group
        /// description, the Hub selector and Zalnomex Users to Invite.
        /// </summary>
        public static string CLZalnomexUserGroup = "CL.M-FilesPluginForZalnomex.ZalnomexUserGroup";
    }

    /// <summary>
    /// A definition for the standard classes.
    /// </summary>
    public class MetadataStructureElements
    {
        // object types
        public static Dictionary<string, ObjectTypeInformation> ObjectTypes { get; private set; } = new Dictionary<string, ObjectTypeInformation>()
        {
            { Aliases.OTHub, new ObjectTypeInformation("Hub", "Hubs", Aliases.OTHub, Aliases.PDHubDefault, null) },
            { Aliases.OTHubTemplate, new ObjectTypeInformation("Hub Template", "Hub Templates", Aliases.OTHubTemplate, Aliases.PDHubTemplateDefault, null) },
            { Aliases.OTZalnomexUser, new ObjectTypeInformation("Zalnomex User", "Zalnomex Users", Aliases.OTZalnomexUser, Aliases.PDZalnomexUserDefault, "Zalnomex Users to Invite") },
            { Aliases.OTZalnomexUserGroup, new ObjectTypeInformation("Zalnomex User Group", "Zalnomex User Groups", Aliases.OTZalnomexUserGroup, Aliases.PDZalnomexUserGroupDefault, "Belongs to Zalnomex user group") }
        };

        // value lists
        public static Dictionary<string, ValueListInformation> ValueLists { get; private set; } = new Dictionary<string, ValueListInformation>()
        {
            {
                Aliases.VLHubStatus, 
                new ValueListInformation("Hub Status", "Hub Statuses", new List<string>() { "Active", "Inactive", "Design" }, Aliases.VLHubStatus, true)
            },
            {
                Aliases.VLMFilesZalnomexLanguage,
                new ValueListInformation("M-Files Zalnomex Language", "M-Files Zalnomex Languages", new List<string>() { }, Aliases.VLMFilesZalnomexLanguage, true)
            },
            {
                Aliases.VLUserStatus,
                new ValueListInformation("User Status", "User Statuses", new List<string>() { "Not defined", "Waiting", "Enabled", "Disabled " }, Aliases.VLUserStatus, true)
            },

		};

        // property definitions
        public static Dictionary<string, PropertyDefInformation> PropDefs = new Dictionary<string, PropertyDefInformation>()
        {
            { Aliases.PDZalnomexID, new PropertyDefInformation("Zalnomex ID", MFDataType.MFDatatypeText, Aliases.PDZalnomexID, MFContentType.MFContentTypeGeneric, -1) },
            { Aliases.PDHubURL, new PropertyDefInformation("Hub URL", MFDataType.MFDatatypeText, Aliases.PDHubURL, MFContentType.MFContentTypeURL,  -1) },
            { Aliases.PDHubName, new PropertyDefInformation("Hub Name",MFDataType.MFDatatypeText, Aliases.PDHubName, MFContentType.MFContentTypeGeneric, -1) },
            { Aliases.PDEmailAddress, new PropertyDefInformation("Email Address", MFDataType.MFDatatypeText, Aliases.PDEmailAddress, MFContentType.MFContentTypeGeneric, -1) },
            { Aliases.PDFirstName, new PropertyDefInformation("First Name", MFDataType.MFDatatypeText, Aliases.PDFirstName, MFContentType.MFContentTypeGeneric, -1) },
            { Aliases.PDLastName, new PropertyDefInformation("Last Name", MFDataType.MFDatatypeText, Aliases.PDLastName, MFContentType.MFContentTypeGeneric, -1) },
            { Aliases.PDPhoneNumber, new PropertyDefInformation("Phone Number", MFDataType.MFDatatypeText, Aliases.PDPhoneNumber, MFContentType.MFContentTypeGeneric, -1) },
            { Aliases.PDZalnomexUserGroupDescription, new PropertyDefInformation("Zalnomex User Group Description", MFDataType.MFDatatypeText, Aliases.PDZalnomexUserGroupDescription, MFContentType.MFContentTypeGeneric, -1) },
            { Aliases.PDInternalUserRule, new PropertyDefInformation("Is Zalnomex Internal User", MFDataType.MFDatatypeBoolean, Aliases.PDInternalUserRule, MFContentType.MFContentTypeGeneric, -1) },
        };

		// lookup definitions
		public static Dictionary<string, LookupPropertyDefInformation> LookupPropDefs = new Dictionary<string, LookupPropertyDefInformation>()
		{
			{ Aliases.PDHubTemplateDefault, new LookupPropertyDefInformation("Hub Template", MFDataType.MFDatatypeLookup, Aliases.PDHubTemplateDefault, Aliases.OTHubTemplate, -1, -1) },
			{ Aliases.PDLookupHubStatus, new LookupPropertyDefInformation("Hub Status", MFDataType.MFDatatypeLookup, Aliases.PDLookupHubStatus, Aliases.VLHubStatus, -1, -1) },
            { Aliases.PDLookupHubAdminUsers, new LookupPropertyDefInformation("Hub Admin Users", MFDataType.MFDatatypeMultiSelectLookup, Aliases.PDLookupHubAdminUsers, Aliases.OTZalnomexUser, -1, -1) },
            { Aliases.PDLookupHubUserManagers, new LookupPropertyDefInformation("Hub User Managers", MFDataType.MFDatatypeMultiSelectLookup, Aliases.PDLookupHubUserManagers, Aliases.OTZalnomexUser, -1, -1) },
            { Aliases.PDLookupHubDesigners, new LookupPropertyDefInformation("Hub Designers", MFDataType.MFDatatypeMultiSelectLookup, Aliases.PDLookupHubDesigners, Aliases.OTZalnomexUser, -1, -1) },

			{ Aliases.PDLookupHubSelectorForHubGroup, new LookupPropertyDefInformation("Hub Selector for Hub-Specific Groups", MFDataType.MFDatatypeLookup, Aliases.PDLookupHubSelectorForHubGroup, Aliases.OTHub, -1, -1) },
			{ Aliases.PDLookupHubGroupsToInvite, new LookupPropertyDefInformation("Hub-Specific Groups for Hubs", MFDataType.MFDatatypeMultiSelectLookup, Aliases.PDLookupHubGroupsToInvite, Aliases.OTZalnomexUserGroup, -1, -1) },
			{ Aliases.PDLookupCompanyGroupsToInvite, new LookupPropertyDefInformation("Company Groups for Hubs", MFDataType.MFDatatypeMultiSelectLookup, Aliases.PDLookupCompanyGroupsToInvite, Aliases.OTZalnomexUserGroup, -1, -1) },
			{ Aliases.PDLookupParentHub, new LookupPropertyDefInformation("Parent Hub", MFDataType.MFDatatypeLookup, Aliases.PDLookupParentHub, Aliases.OTHub, -1, -1) },
			{ Aliases.PDLookupHubLogo, new LookupPropertyDefInformation("Hub Logo", MFDataType.MFDatatypeLookup, Aliases.PDLookupHubLogo, "", 0, -1) },
			{ Aliases.PDZalnomexUserDefault, new LookupPropertyDefInformation("Zalnomex Users to Invite", MFDataType.MFDatatypeMultiSelectLookup, Aliases.PDZalnomexUserDefault, Aliases.OTZalnomexUser, -1, -1) },
			{ Aliases.PDZalnomexUserGroupDefault, new LookupPropertyDefInformation("Belongs to Zalnomex user group", MFDataType.MFDatatypeMultiSelectLookup, Aliases.PDZalnomexUserGroupDefault, Aliases.OTZalnomexUserGroup, -1, -1) },
            { Aliases.PDLookupLanguageInZalnomex, new LookupPropertyDefInformation("Language in Zalnomex", MFDataType.MFDatatypeLookup, Aliases.PDLookupLanguageInZalnomex, Aliases.VLMFilesZalnomexLanguage, -1, -1) },
			{ Aliases.PDLookupActivityStatus, new LookupPropertyDefInformation("Zalnomex User Status", MFDataType.MFDatatypeLookup, Aliases.PDLookupActivityStatus, Aliases.VLUserStatus, -1, -1) },
		};


		// lookup property definition property filters
		public static Dictionary<string, LookupPropertyDefFilterInformation> LookupPropertyDefFilters = new Dictionary<string, LookupPropertyDefFilterInformation>()
		{
			{ Aliases.PDLookupHubGroupsToInvite, new LookupPropertyDefFilterInformation(Aliases.PDLookupHubGroupsToInvite, Aliases.PDLookupHubSelectorForHubGroup, LookupPropertyDefFilterInformation.FilterCondition.LookupIsNotEmpty) },
			{ Aliases.PDLookupCompanyGroupsToInvite, new LookupPropertyDefFilterInformation(Aliases.PDLookupCompanyGroupsToInvite, Aliases.PDLookupHubSelectorForHubGroup, LookupPropertyDefFilterInformation.FilterCondition.LookupIsEmpty) },
		};

		// minimal classes
		public static Dictionary<string, ClassInformation> MinimalClasses = new Dictionary<string, ClassInformation>()
        {
            {
                Aliases.CLHub,
                new ClassInformation("Hub", Aliases.CLHub, Aliases.PDHubName, Aliases.OTHub, new List<AssociatedProperty>()
                {
                    new AssociatedProperty(true, MetadataStructureElements.PropDefs[Aliases.PDHubName]),
                    new AssociatedProperty(false, MetadataStructureElements.LookupPropDefs[Aliases.PDHubTemplateDefault]),
                    new AssociatedProperty(false, MetadataStructureElements.PropDefs[Aliases.PDZalnomexID]),
                    new AssociatedProperty(false, MetadataStructureElements.PropDefs[Aliases.PDHubURL]),        
                    new AssociatedProperty(false, MetadataStructureElements.LookupPropDefs[Aliases.PDLookupHubStatus]),
                    new AssociatedProperty(false, MetadataStructureElements.LookupPropDefs[Aliases.PDZalnomexUserDefault])        
                })
            },
			{
				Aliases.CLHubTemplate,
				new ClassInformation("Hub Template", Aliases.CLHubTemplate, 0, Aliases.OTHubTemplate, new List<AssociatedProperty>()
				{
                    new AssociatedProperty(true, new PropertyDefInformation("Name or title", MFDataType.MFDatatypeText, "", MFContentType.MFContentTypeGeneric, 0)),
					new AssociatedProperty(false, MetadataStructureElements.PropDefs[Aliases.PDZalnomexID])
				})
			},
			{
				Aliases.CLZalnomexUser,
				new ClassInformation("Zalnomex User", Aliases.CLZalnomexUser, 0, Aliases.OTZalnomexUser, new List<AssociatedProperty>()
				{
                    new AssociatedProperty(true, new PropertyDefInformation("Name or title", MFDataType.MFDatatypeText, "", MFContentType.MFContentTypeGeneric, 0)),
                    new AssociatedProperty(true, MetadataStructureElements.PropDefs[Aliases.PDEmailAddress]),
					new AssociatedProperty(true, MetadataStructureElements.PropDefs[Aliases.PDFirstName]),
					new AssociatedProperty(true, MetadataStructureElements.PropDefs[Aliases.PDLastName]),

					new AssociatedProperty(false, MetadataStructureElements.PropDefs[Aliases.PDZalnomexID]),
					new AssociatedProperty(false, MetadataStructureElements.PropDefs[Aliases.PDInternalUserRule]),
				})
			}
		};

        // full classes 
        public static Dictionary<string, ClassInformation> FullClasses = new Dictionary<string, ClassInformation>()
        {
            {
                Aliases.CLHub,
                new ClassInformation("Hub", Aliases.CLHub, Aliases.PDHubName, Aliases.OTHub, new List<AssociatedProperty>()
                {
                    new AssociatedProperty(true, MetadataStructureElements.PropDefs[Aliases.PDHubName]),
                    new AssociatedProperty(false, MetadataStructureElements.LookupPropDefs[Aliases.PDHubTemplateDefault]),
                    new AssociatedProperty(false, MetadataStructureElements.PropDefs[Aliases.PDZalnomexID]),
                    new AssociatedProperty(false, MetadataStructureElements.PropDefs[Aliases.PDHubURL]),
                    new AssociatedProperty(false, MetadataStructureElements.LookupPropDefs[Aliases.PDLookupHubStatus]),
                    new AssociatedProperty(false, MetadataStructureElements.LookupPropDefs[Aliases.PDZalnomexUserDefault]),
                    new AssociatedProperty(false, MetadataStructureElements.LookupPropDefs[Aliases.PDLookupHubAdminUsers]),
                    new AssociatedProperty(false, MetadataStructureElements.LookupPropDefs[Aliases.PDLookupHubUserManagers]),
                    new AssociatedProperty(false, MetadataStructureElements.LookupPropDefs[Aliases.PDLookupHubDesigners]),                  
                    new AssociatedProperty(false, MetadataStructureElements.LookupPropDefs[Aliases.PDLookupHubGroupsToInvite]),
                    new AssociatedProperty(false, MetadataStructureElements.LookupPropDefs[Aliases.PDLookupCompanyGroupsToInvite]),
                    new AssociatedProperty(false, MetadataStructureElements.LookupPropDefs[Aliases.PDLookupParentHub]),                                        
                    new AssociatedProperty(false, MetadataStructureElements.LookupPropDefs[Aliases.PDLookupHubLogo])
                })
            },
            {
                Aliases.CLHubTemplate,
                new ClassInformation("Hub Template", Aliases.CLHubTemplate, 0, Aliases.OTHubTemplate, new List<AssociatedProperty>()
                {
                    new AssociatedProperty(true, new PropertyDefInformation("Name or title", MFDataType.MFDatatypeText, "", MFContentType.MFContentTypeGeneric, 0)),
                    new AssociatedProperty(false, MetadataStructureElements.PropDefs[Aliases.PDZalnomexID])
                })
            },
            {
                Aliases.CLZalnomexUser,
                new ClassInformation("Zalnomex User", Aliases.CLZalnomexUser, 0, Aliases.OTZalnomexUser, new List<AssociatedProperty>()
                {
                    new AssociatedProperty(true, new PropertyDefInformation("Name or title", MFDataType.MFDatatypeText, "", MFContentType.MFContentTypeGeneric, 0)),
                    new AssociatedProperty(true, MetadataStructureElements.PropDefs[Aliases.PDEmailAddress]),
                    new AssociatedProperty(true, MetadataStructureElements.PropDefs[Aliases.PDFirstName]),
                    new AssociatedProperty(true, MetadataStructureElements.PropDefs[Aliases.PDLastName]),
                    new AssociatedProperty(false, MetadataStructureElements.PropDefs[Aliases.PDPhoneNumber]),
                    new AssociatedProperty(false, MetadataStructureElements.PropDefs[Aliases.PDZalnomexID]),
                    new AssociatedProperty(false, MetadataStructureElements.PropDefs[Aliases.PDInternalUserRule]),
                    new AssociatedProperty(false, MetadataStructureElements.LookupPropDefs[Aliases.PDZalnomexUserGroupDefault]),
                    new AssociatedProperty(false, MetadataStructureElements.LookupPropDefs[Aliases.PDLookupActivityStatus])
                })
            },
            {
                Aliases.CLZalnomexUserGroup,
                new ClassInformation("Zalnomex User Group", Aliases.CLZalnomexUserGroup, 0, Aliases.OTZalnomexUserGroup, new List<AssociatedProperty>()
                {
                    new AssociatedProperty(true, new PropertyDefInformation("Name or title", MFDataType.MFDatatypeText, "", MFContentType.MFContentTypeGeneric, 0)),
                    new AssociatedProperty(false, MetadataStructureElements.PropDefs[Aliases.PDZalnomexID]),
                    new AssociatedProperty(false, MetadataStructureElements.PropDefs[Aliases.PDZalnomexUserGroupDescription]),
                    new AssociatedProperty(false, MetadataStructureElements.LookupPropDefs[Aliases.PDLookupHubSelectorForHubGroup]),
                    new AssociatedProperty(false, MetadataStructureElements.LookupPropDefs[Aliases.PDZalnomexUserDefault])
                })
            }
        };
    }
}

/*
 * Groups the metadata elements from MetadataStructureElements into a mandatory and an optional
 * list for each kind: object types, value lists, property definitions, lookups and lookup filters.
 * It also builds two class sets, one minimal and one full. Each list is filled by indexing those
 * static dictionaries by alias, so first use of this class also initializes
 * MetadataStructureElements. An alias absent from a dictionary makes the indexer throw
 * KeyNotFoundException, which surfaces as a TypeInitializationException on first access. The
 * setters are private, so each list reference stays fixed once built.
 */
using Zalnomex.VAF.Classes.MetadataStructure;
using MFiles.VAF.Configuration;
using System.Collections.Generic;
using MFilesAPI;

namespace Zalnomex.VAF.Classes
{
    public static class DefaultMetadataStructureInformation
    {
        /// <summary>
        /// Hub, Hub Template and Zalnomex User are mandatory. The User Group object type goes in
        /// the optional list instead, matching FullClasses being the only set with a User Group
        /// class.
        /// </summary>
        public static List<ObjectTypeInformation> MandatoryObjectTypes { get; private set; } = new List<ObjectTypeInformation>()
        {
            MetadataStructureElements.ObjectTypes[Aliases.OTHub],
            MetadataStructureElements.ObjectTypes[Aliases.OTHubTemplate],
            MetadataStructureElements.ObjectTypes[Aliases.OTZalnomexUser]
        };

        /// <summary>
        /// The single optional object type; the two group invite lookups and Belongs to Zalnomex
        /// user group all target it.
        /// </summary>
        public static List<ObjectTypeInformation> OptionalObjectTypes { get; private set; } = new List<ObjectTypeInformation>()
        {
             MetadataStructureElements.ObjectTypes[Aliases.OTZalnomexUserGroup],

        };

        /// <summary>
        /// Hub Status is the only mandatory value list, and the mandatory Hub Status lookup targets
        /// it, so the two belong together.
        /// </summary>
        public static List<ValueListInformation> MandatoryValueLists { get; private set; } = new List<ValueListInformation>()
        {
            MetadataStructureElements.ValueLists[Aliases.VLHubStatus]
        };

        /// <summary>
        /// Each optional value list is the target of an optional lookup: Language in Zalnomex and
        /// Zalnomex User Status respectively.
        /// </summary>
        public static List<ValueListInformation> OptionalValueLists { get; private set; } = new List<ValueListInformation>()
        {
            MetadataStructureElements.ValueLists[Aliases.VLMFilesZalnomexLanguage],
            MetadataStructureElements.ValueLists[Aliases.VLUserStatus]
        };

        /// <summary>
        /// These seven are exactly the PropDefs entries that the minimal classes reference. Phone
        /// Number and the group description occur only in full classes, hence their place in the
        /// optional list.
        /// </summary>
        public static List<PropertyDefInformation> MandatoryPropertyDefs { get; private set; } = new List<PropertyDefInformation>()
        {
            MetadataStructureElements.PropDefs[Aliases.PDZalnomexID],
            MetadataStructureElements.PropDefs[Aliases.PDHubURL],
            MetadataStructureElements.PropDefs[Aliases.PDHubName],
            MetadataStructureElements.PropDefs[Aliases.PDEmailAddress],
            MetadataStructureElements.PropDefs[Aliases.PDFirstName],
            MetadataStructureElements.PropDefs[Aliases.PDLastName],                      
            MetadataStructureElements.PropDefs[Aliases.PDInternalUserRule],
        };

        /// <summary>
        /// Phone Number sits only on the full Zalnomex User class, and the description only on the
        /// full User Group class.
        /// </summary>
        public static List<PropertyDefInformation> OptionalPropertyDefs { get; private set; } = new List<PropertyDefInformation>()
        {
            MetadataStructureElements.PropDefs[Aliases.PDPhoneNumber],
            MetadataStructureElements.PropDefs[Aliases.PDZalnomexUserGroupDescription],        
        };

        /// <summary>
        /// Hub Status is the single mandatory lookup; the Hub class carries it in both class sets.
        /// </summary>
        public static List<LookupPropertyDefInformation> MandatoryLookupPropertyDefs { get; private set; } = new List<LookupPropertyDefInformation>()
        {
            MetadataStructureElements.LookupPropDefs[Aliases.PDLookupHubStatus],
        };

        /// <summary>
        /// Ten optional lookups. HubGroupsToInvite and CompanyGroupsToInvite also have filters in
        /// OptionalLookupPropertyDefFilters, and those filters test HubSelectorForHubGroup, which
        /// is listed here too.
        /// </summary>
        public static List<LookupPropertyDefInformation> OptionalLookupPropertyDefs { get; private set; } = new List<LookupPropertyDefInformation>()
        {
            MetadataStructureElements.LookupPropDefs[Aliases.PDLookupHubAdminUsers],
            MetadataStructureElements.LookupPropDefs[Aliases.PDLookupHubUserManagers],
            MetadataStructureElements.LookupPropDefs[Aliases.PDLookupHubDesigners],  
            MetadataStructureElements.LookupPropDefs[Aliases.PDLookupParentHub],
            MetadataStructureElements.LookupPropDefs[Aliases.PDLookupHubLogo],
            MetadataStructureElements.LookupPropDefs[Aliases.PDLookupLanguageInZalnomex],
            MetadataStructureElements.LookupPropDefs[Aliases.PDLookupActivityStatus],
            MetadataStructureElements.LookupPropDefs[Aliases.PDLookupHubSelectorForHubGroup],
            MetadataStructureElements.LookupPropDefs[Aliases.PDLookupHubGroupsToInvite],
            MetadataStructureElements.LookupPropDefs[Aliases.PDLookupCompanyGroupsToInvite],
        };

        /// <summary>
        /// Left empty: no filter is mandatory, so code that loops over this list does nothing.
        /// </summary>
        public static List<LookupPropertyDefFilterInformation> MandatoryLookupPropertyDefFilters { get; private set; } = new List<LookupPropertyDefFilterInformation>()
        {
		};

        /// <summary>
        /// Each filter is fetched by the alias of the lookup it restricts, not by the selector
        /// lookup it tests.
        /// </summary>
        public static List<LookupPropertyDefFilterInformation> OptionalLookupPropertyDefFilters { get; private set; } = new List<LookupPropertyDefFilterInformation>()
        {
            MetadataStructureElements.LookupPropertyDefFilters[Aliases.PDLookupHubGroupsToInvite],
            MetadataStructureElements.LookupPropertyDefFilters[Aliases.PDLookupCompanyGroupsToInvite],
        };


        /// <summary>
        /// The Hub, Hub Template and Zalnomex User classes, with only the properties needed for a
        /// working link.
        /// </summary>
        public static List<ClassInformation> MinimalClasses { get; private set; } = new List<ClassInformation>()
        {
            MetadataStructureElements.MinimalClasses[Aliases.CLHub],
            MetadataStructureElements.MinimalClasses[Aliases.CLHubTemplate],
            MetadataStructureElements.MinimalClasses[Aliases.CLZalnomexUser]
        };

        /// <summary>
        /// Adds the Zalnomex User Group class to the three classes of the minimal set and uses the
        /// full variant of each shared class, for example Hub with 13 properties instead of 6.
        /// </summary>
        public static List<ClassInformation> FullClasses { get; private set; } = new List<ClassInformation>()
        {
            MetadataStructureElements.FullClasses[Aliases.CLHub],
            MetadataStructureElements.FullClasses[Aliases.CLHubTemplate],
            MetadataStructureElements.FullClasses[Aliases.CLZalnomexUser],
            MetadataStructureElements.FullClasses[Aliases.CLZalnomexUserGroup]
        };
    }
}

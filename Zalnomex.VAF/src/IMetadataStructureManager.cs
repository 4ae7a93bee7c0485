using System.Collections.Generic;

namespace Zalnomex.VAF
{
    /// <summary>
    /// For creating new metadata items in the vault
    /// </summary>
    public interface IMetadataStructureManager
    {
        /// <summary>
        /// Create a general structure containing the needed metadata 
        /// to handle hubs in M-Files
        /// </summary>
        void CreateMetadataStructure(IEnumerable<ObjectTypeInformation> objectTypes,
                                     IEnumerable<ValueListInformation> valueLists,
                                     IEnumerable<PropertyDefInformation> propertyDefs,
                                     IEnumerable<LookupPropertyDefInformation> lookupPropertyDefs,
                                     IEnumerable<LookupPropertyDefFilterInformation> lookupPropertyDefFilters,
                                     IEnumerable<ClassInformation> classDefs);

        /// <summary>
        /// Create an individual object type administration
        /// </summary>
        /// <param name="objInfo">The needed information to create an individual object type administration.</param>
        /// <returns>The <see cref="MFilesAPI.ObjTypeAdmin"/>.</returns>
        MFilesAPI.ObjTypeAdmin CreateNewObjectType(ObjectTypeInformation objInfo);
        
        /// <summary>
        /// Create a new value list in vault
        /// </summary>
        /// <param name="vlInfo">The value list information</param>
        /// <returns></returns>
        MFilesAPI.ObjTypeAdmin CreateNewValueList(ValueListInformation vlInfo);

        /// <summary>
        /// Creates a new predefined metadata item in M-Files
        /// </summary>
        /// <param name="propDefInfo">Item information</param>
        /// <returns>The <see cref="MFilesAPI.PropertyDefAdmin"/> object</returns>
        MFilesAPI.PropertyDefAdmin CreateNewPropertyDefAdmin(PropertyDefInformation propDefInfo);

        /// <summary>
        /// Creates a new predefined metadata item in M-Files
        /// </summary>
        /// <param name="propDefInfo">Item information</param>
        /// <returns>The <see cref="MFilesAPI.PropertyDefAdmin"/> object</returns>
        MFilesAPI.PropertyDefAdmin CreateNewLookupPropertyDefAdmin(LookupPropertyDefInformation propDefInfo);

        /// <summary>
        /// Updates the custom attributes of a predefined class object
        /// </summary>
        /// <param name="classInfo">The object information</param>
        /// <returns><see cref="MFilesAPI.ObjectClass"/>An updated class object of the now predefined class</returns>
        MFilesAPI.ObjectClass UpdatePredefinedClass(ClassInformation classInfo);

        /// <summary>
        /// Checks if the desired metadadata structure item is part of the structure.
        /// </summary>
        /// <param name="structureItem">The structure item to locate, e.g the value list, class or object type</param>
        /// <param name="alias">The key to find in the metadata structure</param>
        /// <returns>Whether the metadata exists in the vault</returns>
        bool MetadataStructureItemExists(MFilesAPI.MFMetadataStructureItem structureItem, string alias);
    }
}

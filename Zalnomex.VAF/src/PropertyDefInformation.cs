/*
 * Describes a property definition by name, alias, data type, content type and ID, where ID -1
 * means none was given. Lookup data types are refused here and reach DataType through subclasses
 * such as LookupPropertyDefInformation, which use the protected constructor.
 */
using System;
using MFilesAPI;

namespace Zalnomex.VAF
{
    public class PropertyDefInformation
    {
        public string Name { get; protected set; }

        public MFDataType DataType { get; protected set; }

        public MFContentType ContentType { get; protected set; }

        public string Alias { get; protected set; }

        public int PropertyDefID { get; protected set; }
        public PropertyDefInformation(string name, MFDataType dataType, string alias, MFContentType contentType = default(MFContentType), int propertyDefID = -1)
        {
            Name = name;
            // Throws ArgumentException for either lookup type after only Name has been set.
            if (dataType == MFDataType.MFDatatypeLookup || dataType == MFDataType.MFDatatypeMultiSelectLookup)
            {
                throw new ArgumentException("Data type can't be single-select nor multi-select lookup.");
            }
            DataType = dataType;
            Alias = alias;
            ContentType = contentType;
            PropertyDefID = propertyDefID;
        }

        /// <summary>
        /// Leaves DataType and ContentType at their zero values for the subclass to set.
        /// </summary>
        protected PropertyDefInformation(string name, string alias, int propertyDefID = -1)
        {
            Name = name;
            Alias = alias;
            PropertyDefID = propertyDefID;
        }

        protected PropertyDefInformation() 
        {
            
        }
    }
}

/*
 * Describes a lookup property definition that names its target by alias and optionally by ID,
 * where -1 means no ID was given.
 */
using MFilesAPI;

namespace Zalnomex.VAF
{
    public class LookupPropertyDefInformation: PropertyDefInformation
    {
        public string LookupTargetAlias { get; private set; }

        public int LookupTargetID { get; private set; } = -1;
        /// <summary>
        /// Goes through the protected base constructor, which skips the lookup type check, and then
        /// sets DataType itself.
        /// </summary>
        public LookupPropertyDefInformation(string name, MFDataType dataType, string alias, string lookupTargetAlias, int lookupTargetID = -1, int propertyDefID = -1): base(name, alias, propertyDefID)
        {
            DataType = dataType;
            LookupTargetAlias = lookupTargetAlias;
            LookupTargetID = lookupTargetID;
        }

        protected LookupPropertyDefInformation() 
        {
        }
    }
}

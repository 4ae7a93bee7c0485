using System.Runtime.Serialization;
using MFiles.VAF.Configuration;

namespace Zalnomex.VAF.Classes.Configuration
{
    /// <summary>
    /// Object types are referenced by alias rather than by ID, because IDs can differ from vault to
    /// vault.
    /// </summary>
    [DataContract]
    public class ObjectTypesConfiguration
    {
        [DataMember]
        public MFIdentifier Hub { get; set; } = new MFIdentifier(MetadataStructure.Aliases.OTHub);
        [DataMember]
        public MFIdentifier ZalnomexUser { get; set; } = new MFIdentifier(MetadataStructure.Aliases.OTZalnomexUser);
        [DataMember]
        public MFIdentifier ZalnomexUserGroup { get; set; } = new MFIdentifier(MetadataStructure.Aliases.OTZalnomexUserGroup);
    }
}

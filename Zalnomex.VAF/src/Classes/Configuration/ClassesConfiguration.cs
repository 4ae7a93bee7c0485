using System.Runtime.Serialization;
using MFiles.VAF.Configuration;

namespace Zalnomex.VAF.Classes.Configuration
{
    /// <summary>
    /// Default class identifiers are given by alias so they resolve in any vault that carries those
    /// aliases.
    /// </summary>
    [DataContract]
    public class ClassesConfiguration
    {
        [DataMember]
        public MFIdentifier Hub { get; set; } = new MFIdentifier(MetadataStructure.Aliases.CLHub);
        [DataMember]
        public MFIdentifier ZalnomexUser { get; set; } = new MFIdentifier(MetadataStructure.Aliases.CLZalnomexUser);
        [DataMember]
        public MFIdentifier ZalnomexUserGroup { get; set; } = new MFIdentifier(MetadataStructure.Aliases.CLZalnomexUserGroup);
    }
}

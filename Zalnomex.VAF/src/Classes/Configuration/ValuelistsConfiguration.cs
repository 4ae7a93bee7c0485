using System.Runtime.Serialization;
using MFiles.VAF.Configuration;

namespace Zalnomex.VAF.Classes.Configuration
{
    /// <summary>
    /// Value lists that exist by default in M-Files
    /// </summary>
    [DataContract]
    public class ValuelistsConfiguration
    {
        /// <summary>
        /// Value list Hub States
        /// </summary>
        [DataMember]
        public MFIdentifier HubStates { get; set; } = new MFIdentifier(Zalnomex.VAF.Classes.MetadataStructure.Aliases.VLHubStatus);

        /// <summary>
        /// Value list Zalnomex Languages
        /// </summary>
        [DataMember]
        public MFIdentifier ZalnomexLanguages { get; set; } = new MFIdentifier(Zalnomex.VAF.Classes.MetadataStructure.Aliases.VLMFilesZalnomexLanguage);

        /// <summary>
        /// Value list User Status
        /// </summary>
        [DataMember]
        public MFIdentifier UserStatuses { get; set; } = new MFIdentifier(Zalnomex.VAF.Classes.MetadataStructure.Aliases.VLUserStatus);
    }
}

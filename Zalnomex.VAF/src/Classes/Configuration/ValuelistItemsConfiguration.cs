using System.Runtime.Serialization;
using MFiles.VAF.Configuration;

namespace Zalnomex.VAF.Classes.Configuration
{
    /// <summary>
    /// Value list items that exist by default in M-Files
    /// </summary>
    [DataContract]
    public class ValuelistItemsConfiguration
    {

        /// <summary>
        /// Value list item Hub Active
        /// </summary>
        [DataMember]
        public MFIdentifier HubStateActive { get; set; } = new MFIdentifier();

        /// <summary>
        /// Value list item Hub In Design
        /// </summary>
        [DataMember]
        public MFIdentifier HubStateDesign { get; set; } = new MFIdentifier();

        /// <summary>
        /// Value list item Hub Inactive
        /// </summary>
        [DataMember]
        public MFIdentifier HubStateInactive { get; set; } = new MFIdentifier();

        /// <summary>
        /// Value list item Not Defined
        /// </summary>
        [DataMember]
        public MFIdentifier UserStatusNotDefined { get; set; } = new MFIdentifier();

        /// <summary>
        /// Value list item Waiting Confirmation
        /// </summary>
        [DataMember]
        public MFIdentifier UserStatusWaiting { get; set; } = new MFIdentifier();

        /// <summary>
        /// Value list item Enabled
        /// </summary>
        [DataMember]
        public MFIdentifier UserStatusEnabled { get; set; } = new MFIdentifier();

        /// <summary>
        /// Value list item Disabled
        /// </summary>
        [DataMember]
        public MFIdentifier UserStatusDisabled { get; set;} = new MFIdentifier();
    }
}

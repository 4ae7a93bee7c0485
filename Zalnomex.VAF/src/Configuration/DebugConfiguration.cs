/*
 * Holds a debug option serialized as a data contract and edited through the M-Files vault
 * application configuration editor.
 */
using System.Runtime.Serialization;
using MFiles.VAF.Configuration;

namespace Zalnomex.VAF.Configuration
{
    [DataContract]
    public class DebugConfiguration
    {
        /// <summary>
        /// The editor shows this unchecked by default, and only vault administrators may change it.
        /// </summary>
        [DataMember]
        [JsonConfEditor(Label = "Repair task use RequireCheckedOut", DefaultValue = false, HelpTextResourceId = "HelpText_RepairTaskUseRequireCheckedOut")]
        [Security(ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public bool RepairTaskUseRequireCheckedOut { get; set; } 
    }
}

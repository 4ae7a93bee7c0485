/*
 * Holds the global settings: the text property carrying the Zalnomex ID, whether Zalnomex user
 * rights are applied, and the schedule for the SyncItems recurring operation.
 * OldAppConfiguration.Upgrade fills all three members from the older section, or keeps these
 * defaults when that section is missing.
 */
using MFilesAPI;
using MFiles.VAF.Configuration;
using MFiles.VAF.Extensions;
using MFiles.VAF.Extensions.Configuration;
using MFiles.VAF.Extensions.ScheduledExecution;
using System.Runtime.Serialization;
using static MFiles.VAF.Configuration.SecurityAttribute;

namespace Zalnomex.VAF.Configuration
{
    /// <summary>
    /// ZalnomexId must be a text property. Order values fix the sequence of the members in
    /// serialized output and in the editor.
    /// </summary>
    [DataContract]
    public class ZalnomexGlobalSetting
    {
        /// <summary>
        /// Left unset by default; Upgrade copies the old section's identifier here when that
        /// section exists.
        /// </summary>
        [DataMember( Order = 1 )]
        [JsonConfEditor(

            Label = @"Zalnomex ID",

            HelpTextResourceId = @"HelpText_ZalnomexID"
        )]
        [MFPropertyDef( Datatypes = new[] { MFDataType.MFDatatypeText} )]

        public MFIdentifier ZalnomexId { get; set; }


        /// <summary>
        /// Starts false, both as the editor default and as the default value of bool, unlike the
        /// old section's true. Only administrators may change it.
        /// </summary>
        [DataMember( Order = 2 )]
        [JsonConfEditor(

            Label = @"Use M-Files Zalnomex User Rights",

            DefaultValue = false,

            HelpTextResourceId = @"HelpText_EnableZalnomexPermissionsCheck"
        )]
        [Security(ChangeBy = UserLevel.ADMINISTRATOR)]
        public bool EnableZalnomexPermissionsCheck { get; set; }


        /// <summary>
        /// Bound to the same queue and task as the old section, Zalnomex.VAF.VaultApplication and
        /// SyncItems. A new instance is enabled but has no triggers.
        /// </summary>
        [DataMember( Order = 3 )]
        [RecurringOperationConfiguration(
            "Zalnomex.VAF.VaultApplication", "SyncItems",

            Label = @"Update Schedule",

            HelpTextResourceId = @"HelpText_SynchronizationSchedule" )]

        public Schedule SyncItemsSchedule { get; set; } = new Schedule
        {
			Enabled = true,

            Triggers = new System.Collections.Generic.List<Trigger> ()
        };
    }
}

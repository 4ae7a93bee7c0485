/*
 * The earlier global section: a text property carrying the Zalnomex ID, the user-rights switch,
 * and the sync schedule. It matches ZalnomexGlobalSetting except that the user-rights switch
 * defaults to true here. OldAppConfiguration.Upgrade copies all three members into the new section
 * when this one is present.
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
	[DataContract]
	public class OldZalnomexGlobalSetting
    {
        /// <summary>
        /// Must name a text property; Upgrade copies it into the new section unchanged.
        /// </summary>
        [DataMember( Order = 1 )]
        [JsonConfEditor(

            Label = @"Zalnomex ID",

            HelpTextResourceId = @"HelpText_ZalnomexID"
        )]
        [MFPropertyDef( Datatypes = new[] { MFDataType.MFDatatypeText} )]

        public MFIdentifier ZalnomexId { get; set; }


        /// <summary>
        /// Both the editor default and the property initializer are true, unlike the new section,
        /// where the value starts false.
        /// </summary>
        [DataMember( Order = 2 )]
        [JsonConfEditor(

            Label = @"Use M-Files Zalnomex User Rights",

            DefaultValue = true,

            HelpTextResourceId = @"HelpText_EnableZalnomexPermissionsCheck"
        )]
        [Security(ChangeBy = UserLevel.ADMINISTRATOR)]
        public bool EnableZalnomexPermissionsCheck { get; set; } = true;


        /// <summary>
        /// Bound to the SyncItems recurring operation of the Zalnomex.VAF.VaultApplication queue.
        /// The default schedule is enabled but has an empty trigger list, so it names no time to
        /// run until a trigger is added.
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

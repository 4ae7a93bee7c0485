/*
 * Defines the current shape of the vault application's stored settings, as read by the
 * configuration editor and the data-contract serializer. The root holds an on/off switch plus five
 * nested sections, and their DataMember Order values fix their sequence. ConfigurationVersion
 * labels this shape and names OldAppConfiguration as the earlier form, whose upgrade method turns
 * older stored settings into this type. Each section starts as a new instance, so a freshly
 * created configuration holds objects rather than null, though deserialized data can replace them.
 */
using MFiles.VAF.Configuration;
using MFiles.VAF.Extensions;
using MFiles.VAF.Extensions.Configuration;
using MFiles.VAF.Extensions.ScheduledExecution;
using System.Runtime.Serialization;
using Zalnomex.VAF.Properties;
using static MFiles.VAF.Configuration.SecurityAttribute;

namespace Zalnomex.VAF.Configuration
{
    /// <summary>
    /// Stored settings of the earlier shape are read as OldAppConfiguration and converted by its
    /// method marked ConfigurationUpgradeMethod; the version string labels the shape produced by
    /// that conversion.
    /// </summary>
    [DataContract]
	[ConfigurationVersion("24.12", PreviousVersionType = typeof(OldAppConfiguration))]
	[UsesResources(typeof(Resources))]
	public class AppConfiguration : ConfigurationBase
    {
        /// <summary>
        /// With no Order set, this member is serialized before the ordered sections below. It
        /// starts false and only administrators may change it.
        /// </summary>
        [DataMember]
        [JsonConfEditor(
            Label = @"Enable Zalnomex Vault Application",
            DefaultValue = false,
            HelpTextResourceId = @"HelpText_EnableVAF"
        )]
        [Security(ChangeBy = UserLevel.ADMINISTRATOR)]
        public bool EnableVAF { get; set; }


        /// <summary>
        /// Upgrade replaces this default instance with one it builds from the old connection
        /// settings.
        /// </summary>
        [DataMember( Order = 1 )]
        [JsonConfEditor(

            IsRequired = true,

            Label = @"Connection Settings",

            HelpTextResourceId = @"HelpText_ZalnomexConnectionSettings"
        )]
        [Security(ChangeBy = UserLevel.ADMINISTRATOR)]

        public ConnectionConfiguration ZalnomexConnectionSettings { get; set; } = new ConnectionConfiguration();


        [DataMember( Order = 2 )]
        [JsonConfEditor(

            IsRequired = true,

            Label = @"Global Settings",

            HelpTextResourceId = @"HelpText_ZalnomexGlobalSettings"
        )]
        [Security(ChangeBy = UserLevel.ADMINISTRATOR)]

        public ZalnomexGlobalSetting ZalnomexGlobalSettings { get; set; } = new ZalnomexGlobalSetting();



        [DataMember( Order = 3 )]
        [JsonConfEditor(

            IsRequired = true,

            Label = @"Hub Settings",

            HelpTextResourceId = @"HelpText_HubConfiguration"
        )]
        [Security(ChangeBy = UserLevel.ADMINISTRATOR)]

        public HubConfiguration HubConfiguration { get; set; } = new HubConfiguration();

        [DataMember( Order = 4 )]
        [JsonConfEditor(

            IsRequired = true,

            Label = @"Hub User Settings",

            HelpTextResourceId = @"HelpText_HubUserConfiguration"
        )]
        [Security(ChangeBy = UserLevel.ADMINISTRATOR)]

        public HubUserConfiguration HubUserConfiguration { get; set; } = new HubUserConfiguration();



        /// <summary>
        /// This is the only section not marked as required, so the editor accepts it left unfilled.
        /// </summary>
        [DataMember( Order = 5 )]
        [JsonConfEditor(

            IsRequired = false,

            Label = "Hub User Group Settings",

            HelpTextResourceId = @"HelpText_HubGroupConfiguration"
        )]
        [Security( ChangeBy = UserLevel.ADMINISTRATOR )]

        public HubGroupConfiguration HubGroupConfiguration { get; set; } = new HubGroupConfiguration();
    }
}

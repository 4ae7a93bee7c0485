/*
 * Describes the earlier shape of the stored settings and converts it into AppConfiguration. It
 * mirrors the current root, except that its connection section keeps the email and access token
 * directly on OldConnectionConfiguration and its global section uses OldZalnomexGlobalSetting.
 * Upgrade, marked as the configuration upgrade method, builds a new AppConfiguration. The hub,
 * user, group and logging settings are carried over as they are, while the connection and global
 * sections are rebuilt member by member.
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
    /// Unlike AppConfiguration, this class carries no ConfigurationVersion attribute.
    /// </summary>
    [DataContract]
    [UsesResources(typeof(Resources))]
    public class OldAppConfiguration : ConfigurationBase
    {
        [DataMember]
        [JsonConfEditor(
            Label = @"Enable Zalnomex Vault Application",
            DefaultValue = false,
            HelpTextResourceId = @"HelpText_EnableVAF"
        )]
        [Security(ChangeBy = UserLevel.ADMINISTRATOR)]
        public bool EnableVAF { get; set; }


        /// <summary>
        /// Upgrade reads the URL, email and token from this object without checking it for null, so
        /// it must be present when upgrading. The initializer provides an instance unless stored
        /// data replaces it.
        /// </summary>
        [DataMember( Order = 1 )]
        [JsonConfEditor(

            IsRequired = true,

            Label = @"Connection Settings",

            HelpTextResourceId = @"HelpText_ZalnomexConnectionSettings"
        )]
        [Security(ChangeBy = UserLevel.ADMINISTRATOR)]

        public OldConnectionConfiguration ZalnomexConnectionSettings { get; set; } = new OldConnectionConfiguration();


        /// <summary>
        /// Unlike the connection section, Upgrade checks this section for null and falls back to
        /// the new type's defaults.
        /// </summary>
        [DataMember( Order = 2 )]
        [JsonConfEditor(

            IsRequired = true,

            Label = @"Global Settings",

            HelpTextResourceId = @"HelpText_ZalnomexGlobalSettings"
        )]
        [Security(ChangeBy = UserLevel.ADMINISTRATOR)]

        public OldZalnomexGlobalSetting ZalnomexGlobalSettings { get; set; } = new OldZalnomexGlobalSetting();



        /// <summary>
        /// This section and the two after it use the same types as AppConfiguration, which lets
        /// Upgrade assign them directly.
        /// </summary>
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



        [DataMember( Order = 5 )]
        [JsonConfEditor(

            IsRequired = false,

            Label = "Hub User Group Settings",

            HelpTextResourceId = @"HelpText_HubGroupConfiguration"
        )]
        [Security( ChangeBy = UserLevel.ADMINISTRATOR )]

        public HubGroupConfiguration HubGroupConfiguration { get; set; } = new HubGroupConfiguration();

		/// <summary>
		/// Receives the deserialized old settings and returns a new AppConfiguration. The hub, user
		/// and group sections are assigned by reference, so the result shares those objects with
		/// the old configuration instead of holding copies.
		/// </summary>
		[ConfigurationUpgradeMethod]
		public static AppConfiguration Upgrade(
			OldAppConfiguration oldAppConfiguration )
		{


            // Sections not set in this initializer keep AppConfiguration's property initializers
            // until they are replaced further down.
            AppConfiguration appConfiguration = new AppConfiguration
            {
                EnableVAF = oldAppConfiguration.EnableVAF,

                HubConfiguration = oldAppConfiguration.HubConfiguration,

                HubGroupConfiguration = oldAppConfiguration.HubGroupConfiguration,

                HubUserConfiguration = oldAppConfiguration.HubUserConfiguration,

                Logging = oldAppConfiguration.Logging
            };

            // Older settings had only one sign-in method, so upgraded settings always use the
            // integration account.
            var connectionCfg = new ConnectionConfiguration
			{
				ZalnomexApiUrl = oldAppConfiguration.ZalnomexConnectionSettings.ZalnomexApiUrl,

				AuthenticationKind = AuthenticationKind.IntegrationAccount
			};

			// The integration account is created only when an email or a token was saved. If both
			// are blank it stays null, and with the integration account kind that leaves an empty section.
			if(
                !string.IsNullOrWhiteSpace(oldAppConfiguration.ZalnomexConnectionSettings.ZalnomexServiceAccountEmail) ||
                !string.IsNullOrWhiteSpace(oldAppConfiguration.ZalnomexConnectionSettings.ZalnomexAccessToken)
			)
			{
				// For example, a blank old email with a saved token still creates the account, and
				// the email is copied exactly as stored.
				connectionCfg.ZalnomexIntegrationAccount = new ZalnomexIntegrationAccountConfiguration
				{
					ZalnomexServiceAccountEmail = oldAppConfiguration.ZalnomexConnectionSettings.ZalnomexServiceAccountEmail,

					ZalnomexAccessToken = oldAppConfiguration.ZalnomexConnectionSettings.ZalnomexAccessToken
				};
			}

            // Replaces the default ConnectionConfiguration that AppConfiguration's initializer
            // created.
            appConfiguration.ZalnomexConnectionSettings = connectionCfg;

            // Starts from the new type's defaults; only the three members below are overwritten.
            ZalnomexGlobalSetting zalnomexGlobalSetting = new ZalnomexGlobalSetting();

			// If the stored old global section is null, the defaults from ZalnomexGlobalSetting are
			// kept. That means a disabled permissions check and an enabled schedule with no
			// triggers.
			if(oldAppConfiguration.ZalnomexGlobalSettings != null)
			{
                zalnomexGlobalSetting.ZalnomexId = oldAppConfiguration.ZalnomexGlobalSettings.ZalnomexId;

                // The stored flag is copied as it is, so a true from the old settings stays true
                // even though the new type defaults to false.
                zalnomexGlobalSetting.EnableZalnomexPermissionsCheck = oldAppConfiguration.ZalnomexGlobalSettings.EnableZalnomexPermissionsCheck;

                // Takes the old schedule, including its Enabled flag and triggers, in place of the
                // new type's default schedule.
                zalnomexGlobalSetting.SyncItemsSchedule = oldAppConfiguration.ZalnomexGlobalSettings.SyncItemsSchedule;
            }

            appConfiguration.ZalnomexGlobalSettings = zalnomexGlobalSetting;

            return appConfiguration;
		}
	}
}

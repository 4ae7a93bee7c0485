using Zalnomex.VAF.Configuration;

using MFiles.VAF.Extensions.Configuration;

namespace Zalnomex.VAF
{
    /// <summary>
    /// Implement to provide a common interface for building a configuration for the various services in apps.
    /// </summary>
    internal interface IConfigurationBuilder
    {
        /// <summary>
        /// Builds the core <see cref="AppConfiguration"/> from underlying sources of configuration.
        /// </summary>
        /// <returns>The <see cref="AppConfiguration"/>.</returns>
        AppConfiguration BuildConfiguration();

        /// <summary>
        /// Builds the logging configuration.
        /// </summary>
        /// <returns>The <see cref="NLogLoggingConfiguration"/>.</returns>
        NLogLoggingConfiguration BuildLoggingConfiguration();

        /// <summary>
        /// Builds the connection configuration.
        /// </summary>
        /// <returns>The <see cref="ConnectionConfiguration"/>.</returns>
        ConnectionConfiguration BuildConnectionConfiguration();

        /// <summary>
        /// Builds the zalnomex global settings.
        /// </summary>
        /// <returns>The <see cref="ZalnomexGlobalSetting"/>.</returns>
        ZalnomexGlobalSetting BuildZalnomexGlobalSetting();

        /// <summary>
        /// Builds the configuration about the hub class
        /// </summary>
        /// <returns>The <see cref="HubConfiguration"/>.</returns>
        HubConfiguration BuildHubConfiguration();

        /// <summary>
        /// Builds the configuration about the Hub Status value list
        /// </summary>
        /// <returns>The <see cref="HubStatusConfiguration"/>.</returns>
        HubStatusConfiguration BuildHubStatusConfiguration();

        /// <summary>
        /// Builds the configuration about the users
        /// </summary>
        /// <returns>The <see cref="HubUserConfiguration"/>.</returns>
        HubUserConfiguration BuildHubUserConfiguration();

        /// <summary>
        /// Builds the configuration about the groups
        /// </summary>
        /// <returns>The <see cref="HubGroupConfiguration"/>.</returns>
        HubGroupConfiguration BuildHubGroupConfiguration();

        /// <summary>
        /// Builds the configurations about the zalnomex invitation rule
        /// </summary>
        /// <returns>The <see cref="CreateOrUpdateHubRule"/>.</returns>
        CreateOrUpdateHubRule BuildCreateOrUpdateHubRuleConfiguration();

        /// <summary>
        /// Builds the configurations about the zalnomex user rule
        /// </summary>
        /// <returns>The <see cref="CreateOrUpdateUserRule"/>.</returns>
        CreateOrUpdateUserRule BuildCreateOrUpdateUserRuleConfiguration();

        /// <summary>
        /// Builds the configurations about the zalnomex group rule
        /// </summary>
        /// <returns>The <see cref="CreateOrUpdateUserGroupRule"/>.</returns>
        CreateOrUpdateUserGroupRule BuildCreateOrUpdateUserGroupRuleConfiguration();

        /// <summary>
        /// Saves the new login information
        /// </summary>
        /// <param name="newConfig">The new configuration</param>
        /// <param name="oldConfig">The old configuration</param>
        /// <returns>The <see cref="AppConfiguration"/>.</returns>
        AppConfiguration SaveOldOptions(AppConfiguration newConfig, AppConfiguration oldConfig);
    }
}

/*
 * Builds a complete AppConfiguration for the vault. It fills each section with identifiers read
 * from a StructureConfiguration and looks up value-list item GUIDs and property IDs in the live
 * vault where they are needed. BuildConfiguration is the entry point and calls each section
 * builder once. The status and user-rule builders poll the vault by alias and throw if the element
 * never resolves, so building can block for several seconds and then fail. SaveOldOptions runs on
 * an already built configuration and carries the connection section over from an earlier
 * configuration.
 */
using System;
using System.Collections.Generic;
using Zalnomex.VAF.Classes.Configuration;
using Zalnomex.VAF.Configuration;
using Zalnomex.VAF.FederatedAuth.Configuration;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFiles.VAF.Configuration.Logging.NLog.Configuration;
using MFiles.VAF.Extensions.Configuration;
using MFilesAPI;


namespace Zalnomex.VAF.Classes.ConfigurationBuilder
{
    internal class FullConfigurationBuilder : IConfigurationBuilder
    {
        /// <summary>
        /// Used for alias lookups and value-list reads; it must be connected whenever the status
        /// builders or the user-rule builder run, because they query it directly.
        /// </summary>
        private readonly Vault vault;
        /// <summary>
        /// Created once in the constructor and read by every Build method as the source of
        /// property, object type and value-list identifiers.
        /// </summary>
        private readonly StructureConfiguration configurationMFIdentifiers;

        public FullConfigurationBuilder(Vault vault)
        {
            this.vault = vault;
            this.configurationMFIdentifiers = new StructureConfiguration();
        }

        /// <summary>
        /// Each section comes from its own builder method. The connection section holds only null
        /// placeholders, which SaveOldOptions replaces with an older configuration's settings.
        /// </summary>
        public AppConfiguration BuildConfiguration()
        {
            return new AppConfiguration
            {
                EnableVAF = true,
                Logging = BuildLoggingConfiguration(),
                ZalnomexConnectionSettings = BuildConnectionConfiguration(),
                ZalnomexGlobalSettings = BuildZalnomexGlobalSetting(),
                HubConfiguration = BuildHubConfiguration(),
                HubUserConfiguration = BuildHubUserConfiguration(),
                HubGroupConfiguration = BuildHubGroupConfiguration()
            };
        }

        /// <summary>
        /// Switches on logging and its default target, then attaches an advanced block.
        /// </summary>
        public MFiles.VAF.Extensions.Configuration.NLogLoggingConfiguration BuildLoggingConfiguration()
        {
            var nLogLoggingConfiguration = new MFiles.VAF.Extensions.Configuration.NLogLoggingConfiguration();
            nLogLoggingConfiguration.Enabled = true;
            nLogLoggingConfiguration.DefaultTargetConfiguration.Enabled = true;
            // Replaces whatever Advanced block the constructor set with a newly constructed
            // AdvancedConfiguration.
            nLogLoggingConfiguration.Advanced = new MFiles.VAF.Configuration.Logging.NLog.Configuration.NLogLoggingConfiguration.AdvancedConfiguration();
            return nLogLoggingConfiguration;
        }

        /// <summary>
        /// Every value is null, but the nested federated-auth, identity-provider and
        /// integration-account objects exist, so the shape is complete before any credentials are
        /// entered.
        /// </summary>
        public ConnectionConfiguration BuildConnectionConfiguration()
        {
            return new ConnectionConfiguration()
            {
                ZalnomexApiUrl = null,
                ZalnomexFederatedAuthentication = new ZalnomexFederatedAuthenticationConfiguration
                {
                    ZalnomexConfigurationName = null,
                    CompanyId = null,
                    IdentityProviderSettings = new IdentityProviderSettings
                    {
                        IdentityProviderMetadata = null,
                        ApplicationIdUri = null,
                        ClientId = null,
                        ClientSecret = null
                    }
                },
                ZalnomexIntegrationAccount = new ZalnomexIntegrationAccountConfiguration()
                {
                    ZalnomexServiceAccountEmail = null,
                    ZalnomexAccessToken = null
                }
            };
        }

        public ZalnomexGlobalSetting BuildZalnomexGlobalSetting()
        {
            // SyncItemsSchedule uses a nested object initializer without new. It sets Enabled and
            // RunOnVaultStartup on the instance ZalnomexGlobalSetting already holds, and throws a
            // NullReferenceException if that property is null at construction.
            return new ZalnomexGlobalSetting
            {
                ZalnomexId = configurationMFIdentifiers.Properties.ZalnomexId,
                SyncItemsSchedule =
                {
                    Enabled = true,
                    RunOnVaultStartup = true,
                }
            };
        }

        /// <summary>
        /// Combines four hub property identifiers with a status section resolved from the vault and
        /// a list holding exactly one create-or-update rule.
        /// </summary>
        public HubConfiguration BuildHubConfiguration()
        {
            return new HubConfiguration
            {
                HubUrlProperty = configurationMFIdentifiers.Properties.HubURL,
                HubTemplateSelectorProperty = configurationMFIdentifiers.Properties.HubTemplate,
                HubStatusProperty = configurationMFIdentifiers.Properties.HubStatus,
                HubLogoProperty = configurationMFIdentifiers.Properties.HubLogo,
                HubStatusConfiguration = BuildHubStatusConfiguration(),
                CreateOrUpdateRules = new List<CreateOrUpdateHubRule>() { BuildCreateOrUpdateHubRuleConfiguration() }
            };
        }

        public HubStatusConfiguration BuildHubStatusConfiguration()
        {
            var config = new HubStatusConfiguration
            {
                HubStatusList = configurationMFIdentifiers.Valuelists.HubStates
            };

            // Helpers polls up to 4 times and sleeps 4 seconds after each miss, so a missing value
            // list costs about 16 seconds before this throws.
            var vlHubStateId = Helpers.PollMetadataStructureElementByAlias(vault, MFMetadataStructureItem.MFMetadataStructureItemValueList, MetadataStructure.Aliases.VLHubStatus);
            if (vlHubStateId == -1)
                throw new Exception("Failed to get the value list from the vault.");

            // Each matching item is stored as an MFIdentifier built from its item GUID rather than
            // its numeric ID.
            var valueListItems = vault.ValueListItemOperations.GetValueListItems(vlHubStateId);
            foreach (ValueListItem item in valueListItems)
            {
                // Names are compared exactly and case-sensitively. An item named "active", or any
                // unlisted name, is skipped and leaves its slot untouched. If two items share a
                // name, the later one wins. "Inactive" fills HubDisabledStatus.
                if (item.Name == "Active")
                    config.HubActiveStatus = new MFIdentifier(item.ItemGUID);
                if (item.Name == "Design")
                    config.HubDesignStatus = new MFIdentifier(item.ItemGUID);
                if (item.Name == "Inactive")
                    config.HubDisabledStatus = new MFIdentifier(item.ItemGUID);
            }

            return config;
        }

        /// <summary>
        /// Reads user property identifiers from the shared structure and adds a status section
        /// resolved from the vault. It also adds one user rule whose internal-user condition needs
        /// another vault lookup.
        /// </summary>
        public HubUserConfiguration BuildHubUserConfiguration()
        {
            return new HubUserConfiguration
            {
                EmailAddressProperty = configurationMFIdentifiers.Properties.Email,
                FirstNameProperty = configurationMFIdentifiers.Properties.FirstName,
                LastNameProperty = configurationMFIdentifiers.Properties.LastName,
                PhoneProperty = configurationMFIdentifiers.Properties.Phone,
                InternalStatus = configurationMFIdentifiers.Properties.InternalUserStatus,
                ActivityStatus = configurationMFIdentifiers.Properties.ActivityStatus,
                UserStatusConfiguration = BuildUserStatusConfiguration(),
                ProfileLanguage = configurationMFIdentifiers.Properties.UsersLanguage,
                CreateOrUpdateRules = new List<CreateOrUpdateUserRule>() { BuildCreateOrUpdateUserRuleConfiguration() }
            };
        }

        /// <summary>
        /// Follows the hub status pattern over the user status value list and fills four named
        /// slots by item GUID.
        /// </summary>
        public UserStatusConfiguration BuildUserStatusConfiguration()
        {
            var config = new UserStatusConfiguration
            {
                UserStatusList = configurationMFIdentifiers.Valuelists.UserStatuses
            };

            // Throws after the same polling, roughly 16 seconds of sleeping, when the alias cannot
            // be resolved.
            var vlUserState = Helpers.PollMetadataStructureElementByAlias(vault, MFMetadataStructureItem.MFMetadataStructureItemValueList, MetadataStructure.Aliases.VLUserStatus);
            if (vlUserState == -1)
                throw new Exception("Failed to get the value list from the vault.");

            var valueListItems = vault.ValueListItemOperations.GetValueListItems(vlUserState);
            foreach (ValueListItem item in valueListItems)
            {
                // "Not defined" must match including the space and the capitalisation. Items
                // matching none of the four names are ignored, and a slot with no match keeps its
                // initial value.
                if (item.Name == "Not defined")
                    config.UserNotDefinedStatus = new MFIdentifier(item.ItemGUID);
                if (item.Name == "Waiting")
                    config.UserWaitingStatus = new MFIdentifier(item.ItemGUID);
                if (item.Name == "Enabled")
                    config.UserEnabledStatus = new MFIdentifier(item.ItemGUID);
                if (item.Name == "Disabled")
                    config.UserDisabledStatus = new MFIdentifier(item.ItemGUID);
            }

            return config;
        }

        /// <summary>
        /// Pairs the group description property with a single rule from
        /// BuildCreateOrUpdateUserGroupRuleConfiguration.
        /// </summary>
        public HubGroupConfiguration BuildHubGroupConfiguration()
        {
            return new HubGroupConfiguration
            {
                GroupDescriptionProperty = configurationMFIdentifiers.Properties.GroupDescription,
                CreateOrUpdateRules = new List<CreateOrUpdateUserGroupRule>() { BuildCreateOrUpdateUserGroupRuleConfiguration() }
            };
        }

        /// <summary>
        /// The rule name is a fixed string. The object type and the name and parent-hub properties
        /// come from the shared identifiers.
        /// </summary>
        public CreateOrUpdateHubRule BuildCreateOrUpdateHubRuleConfiguration()
        {
            return new CreateOrUpdateHubRule
            {
                Name = "Simple Hub Rule",
                OTHub = configurationMFIdentifiers.ObjectTypes.Hub,
                HubNameProperty = configurationMFIdentifiers.Properties.HubName,
                HubParentProperty = configurationMFIdentifiers.Properties.ParentHub,
            };
        }

        /// <summary>
        /// Builds the user rule with its four role properties, then attaches a one-condition
        /// search. The condition treats a user as internal when the property resolved from
        /// PDInternalUserRule equals boolean true.
        /// </summary>
        public CreateOrUpdateUserRule BuildCreateOrUpdateUserRuleConfiguration()
        {
            var config = new CreateOrUpdateUserRule
            {
                Name = "Simple Zalnomex User Rule",
                OTHubUser = configurationMFIdentifiers.ObjectTypes.ZalnomexUser,
                HubInvitedUsersProperty = configurationMFIdentifiers.Properties.InvitedUsers,
                UserManagersProperty = configurationMFIdentifiers.Properties.UserManagers,
                HubDesignersProperty = configurationMFIdentifiers.Properties.HubDesigners,
                HubAdminProperty = configurationMFIdentifiers.Properties.HubAdmins
            };

            var operation = MFConditionType.MFConditionTypeEqual;
            var tv = new TypedValueClass();
            // The compared value is the boolean true, wrapped in the JsonAdaptor TypedValueJA type
            // so it can sit in the serializable configuration.
            tv.SetValue(MFDataType.MFDatatypeBoolean, true);
            var typedValue = new TypedValueJA(tv);
            var expression = new ExpressionClass();
            // The property definition is found by alias with the same polling. Its numeric ID is
            // needed because SetPropertyValueExpression takes an ID, not an alias.
            var propId = Helpers.PollMetadataStructureElementByAlias(vault, MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, MetadataStructure.Aliases.PDInternalUserRule);
            if (propId == -1) throw new Exception("Failed to get metadata structure element by alias.");
            // Uses no parent-child behaviour and a null data function call, so the condition
            // compares the property's own value.
            expression.SetPropertyValueExpression(propId, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            var expressionJA = new ExpressionJA(expression);
            // The list holds exactly one condition, combining the equality operator, the boolean
            // value and the property expression.
            config.ConditionForInternalUser = new SearchConditionsJA()
            {
                new SearchConditionJA
                {
                    ConditionType = operation,
                    TypedValue = typedValue,
                    Expression = expressionJA
                }
            };

            return config;
        }

        /// <summary>
        /// Binds the group object type to the hub selector, the hub-group and group properties for
        /// hubs, and the user-group property used for users.
        /// </summary>
        public CreateOrUpdateUserGroupRule BuildCreateOrUpdateUserGroupRuleConfiguration()
        {
            return new CreateOrUpdateUserGroupRule
            {
                Name = "Simple Group Rule",
                OTUserGroup = configurationMFIdentifiers.ObjectTypes.ZalnomexUserGroup,
                HubSelectorForHubGroup = configurationMFIdentifiers.Properties.HubSelectorForHubGroup,
                HubGroupPropertyForHubs = configurationMFIdentifiers.Properties.HubGroupPropertyForHubs,
                GroupPropertyForHubs = configurationMFIdentifiers.Properties.GroupPropertyForHubs,
                GroupPropertyForUsers = configurationMFIdentifiers.Properties.ZalnomexUserGroup
            };
        }

        /// <summary>
        /// Moves oldConfig's connection section into newConfig and clears the parts that hold no
        /// data. newConfig ends up referencing oldConfig's ConnectionConfiguration object, so the
        /// nulling below also changes oldConfig. oldConfig must not be null. Example: the old
        /// federated auth has only CompanyId set and the old integration account has two blank
        /// strings. The federated auth is kept, the integration account becomes null, and
        /// ZalnomexApiUrl carries over unchanged.
        /// </summary>
        public AppConfiguration SaveOldOptions(AppConfiguration newConfig, AppConfiguration oldConfig)
        {
            // Replaces the freshly built placeholder section outright, whatever the old values
            // are.
            var oldConnConf = oldConfig.ZalnomexConnectionSettings;
            newConfig.ZalnomexConnectionSettings = oldConnConf;
            // With no old section, the new configuration ends up with no connection section.
            if (oldConnConf == null)
                return newConfig;

            var oldFedAuth = oldConnConf.ZalnomexFederatedAuthentication;
            // A section counts as empty when it is null, or, as checked below, when all its
            // strings are null, empty or whitespace only.
            var isOldFedAuthEmpty = oldFedAuth == null;

            var oldIntegrationAccount = oldConnConf.ZalnomexIntegrationAccount;
            var isOldIntegrationAccountEmpty = oldIntegrationAccount == null;

            if (!isOldFedAuthEmpty)
            {
                // Identity provider settings are empty when null or when all four strings are
                // blank; one non-blank field such as ClientId keeps them.
                var oldIDPSettings = oldConnConf.ZalnomexFederatedAuthentication.IdentityProviderSettings;
                var isOldIDPSettingsEmpty = oldIDPSettings == null;
                if (!isOldIDPSettingsEmpty)
                {
                    if (string.IsNullOrWhiteSpace(oldIDPSettings?.IdentityProviderMetadata) &&
                        string.IsNullOrWhiteSpace(oldIDPSettings?.ApplicationIdUri) &&
                        string.IsNullOrWhiteSpace(oldIDPSettings?.ClientId) &&
                        string.IsNullOrWhiteSpace(oldIDPSettings?.ClientSecret))
                        isOldIDPSettingsEmpty = true;
                }

                // Federated auth is empty only if the configuration name and company ID are blank
                // and the identity provider settings were found empty.
                if (string.IsNullOrWhiteSpace(oldFedAuth?.ZalnomexConfigurationName) &&
                    string.IsNullOrWhiteSpace(oldFedAuth?.CompanyId) && isOldIDPSettingsEmpty)
                    isOldFedAuthEmpty = true;
            }

            // The integration account is empty when both the service account email and the access
            // token are blank.
            if (!isOldIntegrationAccountEmpty)
            {
                if (string.IsNullOrWhiteSpace(oldIntegrationAccount?.ZalnomexServiceAccountEmail) &&
                    string.IsNullOrWhiteSpace(oldIntegrationAccount?.ZalnomexAccessToken))
                    isOldIntegrationAccountEmpty = true;
            }

            // If both sections are empty, the whole connection section is dropped, ZalnomexApiUrl
            // included, so a URL saved without credentials does not survive.
            if (isOldFedAuthEmpty == true && isOldIntegrationAccountEmpty == true)
            {
                newConfig.ZalnomexConnectionSettings = null;
                return newConfig;
            }

            // Empty sections become null, while non-empty ones stay exactly as they were in
            // oldConfig.
            newConfig.ZalnomexConnectionSettings.ZalnomexFederatedAuthentication = isOldFedAuthEmpty == false ? oldFedAuth : null;
            newConfig.ZalnomexConnectionSettings.ZalnomexIntegrationAccount = isOldIntegrationAccountEmpty == false ? oldIntegrationAccount : null;

            return newConfig;
        }
    }
}

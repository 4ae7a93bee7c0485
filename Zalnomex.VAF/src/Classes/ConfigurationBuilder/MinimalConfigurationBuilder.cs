/*
 * Builds an AppConfiguration that fills only a small set of fields. Hubs get URL, template and
 * status properties, users get email and name properties, and the group section is left default.
 * BuildConfiguration calls each section builder once. The hub status builder and the user-rule
 * builder poll the vault by alias and throw when the element never resolves, so building can wait
 * several seconds and then fail. SaveOldOptions takes the connection section from an earlier
 * configuration, because the one built here holds only nulls.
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
    internal class MinimalConfigurationBuilder : IConfigurationBuilder
    {
        /// <summary>
        /// Must be connected while the hub status and user-rule builders run, since both read
        /// metadata from it.
        /// </summary>
        private readonly Vault vault;
        /// <summary>
        /// Created in the constructor and read by the Build methods for property, object type and
        /// value-list identifiers.
        /// </summary>
        private readonly StructureConfiguration configurationMFIdentifiers;

        public MinimalConfigurationBuilder(Vault vault)
        {
            this.vault = vault;
            this.configurationMFIdentifiers = new StructureConfiguration();
        }

        /// <summary>
        /// The group section comes back as an unfilled HubGroupConfiguration, and the connection
        /// section holds null placeholders until SaveOldOptions replaces it.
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
        /// Enables logging and its default target and sets a newly constructed
        /// AdvancedConfiguration as the advanced block.
        /// </summary>
        public MFiles.VAF.Extensions.Configuration.NLogLoggingConfiguration BuildLoggingConfiguration()
        {
            var nLogLoggingConfiguration = new MFiles.VAF.Extensions.Configuration.NLogLoggingConfiguration();
            nLogLoggingConfiguration.Enabled = true;
            nLogLoggingConfiguration.DefaultTargetConfiguration.Enabled = true;
            nLogLoggingConfiguration.Advanced = new MFiles.VAF.Configuration.Logging.NLog.Configuration.NLogLoggingConfiguration.AdvancedConfiguration();
            return nLogLoggingConfiguration;
        }

        /// <summary>
        /// All values are null, but each nested object is present, so the connection shape exists
        /// before credentials are entered.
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
            // The nested initializer without new writes into the SyncItemsSchedule instance
            // ZalnomexGlobalSetting already holds. A null property there would throw a
            // NullReferenceException.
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
        /// Sets the URL, template and status properties, a vault-resolved status section and one
        /// create-or-update rule.
        /// </summary>
        public HubConfiguration BuildHubConfiguration()
        {
            return new HubConfiguration
            {
                HubUrlProperty = configurationMFIdentifiers.Properties.HubURL,
                HubTemplateSelectorProperty = configurationMFIdentifiers.Properties.HubTemplate,
                HubStatusProperty = configurationMFIdentifiers.Properties.HubStatus,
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

            // Polls up to 4 times with a 4 second pause after each miss, about 16 seconds in
            // total, before giving up and throwing.
            var vlHubStateId = Helpers.PollMetadataStructureElementByAlias(vault, MFMetadataStructureItem.MFMetadataStructureItemValueList, MetadataStructure.Aliases.VLHubStatus);
            if (vlHubStateId == -1)
                throw new Exception("Failed to get the value list from the vault.");

            // Matches are stored by item GUID, wrapped in MFIdentifier.
            var valueListItems = vault.ValueListItemOperations.GetValueListItems(vlHubStateId);
            foreach (ValueListItem item in valueListItems)
            {
                // Exact, case-sensitive name matches. Unknown names are skipped, a repeated name
                // lets the last item win, and "Inactive" maps to HubDisabledStatus.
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
        /// Sets only the email and name properties plus one user rule; status, phone and language
        /// fields are left at their defaults.
        /// </summary>
        public HubUserConfiguration BuildHubUserConfiguration()
        {
            return new HubUserConfiguration
            {
                EmailAddressProperty = configurationMFIdentifiers.Properties.Email,
                FirstNameProperty = configurationMFIdentifiers.Properties.FirstName,
                LastNameProperty = configurationMFIdentifiers.Properties.LastName,
                CreateOrUpdateRules = new List<CreateOrUpdateUserRule>() { BuildCreateOrUpdateUserRuleConfiguration() }
            };
        }

        /// <summary>
        /// Returns a default-constructed group section with no rules.
        /// </summary>
        public HubGroupConfiguration BuildHubGroupConfiguration()
        {
            return new HubGroupConfiguration();
        }

        /// <summary>
        /// The rule is named by a fixed string and links the hub object type to the hub name
        /// property only.
        /// </summary>
        public CreateOrUpdateHubRule BuildCreateOrUpdateHubRuleConfiguration()
        {
            return new CreateOrUpdateHubRule
            {
                Name = "Simple Hub Rule",
                OTHub = configurationMFIdentifiers.ObjectTypes.Hub,
                HubNameProperty = configurationMFIdentifiers.Properties.HubName
            };
        }

        /// <summary>
        /// Sets the invited-users property and adds a condition that marks a user as internal when
        /// the property resolved from PDInternalUserRule equals true.
        /// </summary>
        public CreateOrUpdateUserRule BuildCreateOrUpdateUserRuleConfiguration()
        {
            var config = new CreateOrUpdateUserRule
            {
                Name = "Simple Zalnomex User Rule",
                OTHubUser = configurationMFIdentifiers.ObjectTypes.ZalnomexUser,
                HubInvitedUsersProperty = configurationMFIdentifiers.Properties.InvitedUsers
            };

            var operation = MFConditionType.MFConditionTypeEqual;
            var tv = new TypedValueClass();
            // The boolean true is the value the property must equal, wrapped for the JsonAdaptor
            // configuration types.
            tv.SetValue(MFDataType.MFDatatypeBoolean, true);
            var typedValue = new TypedValueJA(tv);
            var expression = new ExpressionClass();
            // The numeric property ID is required by SetPropertyValueExpression; if polling fails,
            // building stops with an exception.
            var propId = Helpers.PollMetadataStructureElementByAlias(vault, MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, MetadataStructure.Aliases.PDInternalUserRule);
            if (propId == -1) throw new Exception("Failed to get metadata structure element by alias.");
            // Uses no parent-child behaviour and a null data function call, so the raw property
            // value is compared.
            expression.SetPropertyValueExpression(propId, MFParentChildBehavior.MFParentChildBehaviorNone, null);
            var expressionJA = new ExpressionJA(expression);
            // A single condition: equality between the property expression and the boolean value.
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
        /// Returns a default-constructed rule with no fields set.
        /// </summary>
        public CreateOrUpdateUserGroupRule BuildCreateOrUpdateUserGroupRuleConfiguration()
        {
            return new CreateOrUpdateUserGroupRule();
        }

        /// <summary>
        /// Moves oldConfig's connection section into newConfig and nulls out parts whose strings
        /// are all blank. Both configurations then share the same connection object, so those
        /// changes show in oldConfig too. oldConfig must not be null. Example: old
        /// identity-provider settings have only ClientId set. The federated auth counts as
        /// non-empty and is kept.
        /// </summary>
        public AppConfiguration SaveOldOptions(AppConfiguration newConfig, AppConfiguration oldConfig)
        {
            // Discards the placeholders from BuildConnectionConfiguration in every case.
            var oldConnConf = oldConfig.ZalnomexConnectionSettings;
            newConfig.ZalnomexConnectionSettings = oldConnConf;
            // When the old configuration had no connection section, the new one has none either.
            if (oldConnConf == null)
                return newConfig;

            var oldFedAuth = oldConnConf.ZalnomexFederatedAuthentication;
            // Null counts as empty, and the checks below also treat a section whose strings are
            // all null, empty or whitespace as empty.
            var isOldFedAuthEmpty = oldFedAuth == null;

            var oldIntegrationAccount = oldConnConf.ZalnomexIntegrationAccount;
            var isOldIntegrationAccountEmpty = oldIntegrationAccount == null;

            if (!isOldFedAuthEmpty)
            {
                // Identity provider settings count as empty when null or when metadata,
                // application ID URI, client ID and client secret are all blank.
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

                // Federated auth is empty only when the configuration name and company ID are
                // blank and the identity provider settings are empty.
                if (string.IsNullOrWhiteSpace(oldFedAuth?.ZalnomexConfigurationName) &&
                    string.IsNullOrWhiteSpace(oldFedAuth?.CompanyId) && isOldIDPSettingsEmpty)
                    isOldFedAuthEmpty = true;
            }

            // The integration account is empty when both the email and the access token are blank.
            if (!isOldIntegrationAccountEmpty)
            {
                if (string.IsNullOrWhiteSpace(oldIntegrationAccount?.ZalnomexServiceAccountEmail) &&
                    string.IsNullOrWhiteSpace(oldIntegrationAccount?.ZalnomexAccessToken))
                    isOldIntegrationAccountEmpty = true;
            }

            // When both sections are empty, the connection section is set to null, losing
            // ZalnomexApiUrl as well.
            if (isOldFedAuthEmpty == true && isOldIntegrationAccountEmpty == true)
            {
                newConfig.ZalnomexConnectionSettings = null;
                return newConfig;
            }

            // Non-empty sections are kept as they were in oldConfig; empty ones are replaced with
            // null.
            newConfig.ZalnomexConnectionSettings.ZalnomexFederatedAuthentication = isOldFedAuthEmpty == false ? oldFedAuth : null;
            newConfig.ZalnomexConnectionSettings.ZalnomexIntegrationAccount = isOldIntegrationAccountEmpty == false ? oldIntegrationAccount : null;

            return newConfig;
        }
    }
}

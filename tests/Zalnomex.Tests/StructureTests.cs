/*
 * Tests the configuration upgrade, the metadata structure and the configuration builders on a bare
 * Vault, with no server. VaultWithStructure builds a vault from the mandatory lists of
 * DefaultMetadataStructureInformation, or from the mandatory and optional lists together. The
 * tests check that an old-format configuration loads and saves again unchanged, that creating the
 * mandatory structure twice adds nothing, and that both builders' configurations resolve against
 * the vault while SaveOldOptions keeps an earlier access token.
 */
using MFilesAPI;
using System.Linq;
using Xunit;
using Zalnomex.VAF;
using Zalnomex.VAF.Classes;
using Zalnomex.VAF.Classes.ConfigurationBuilder;
using Zalnomex.VAF.Classes.MetadataStructure;
using Zalnomex.VAF.Configuration;
using D = Zalnomex.VAF.Classes.DefaultMetadataStructureInformation;

namespace Zalnomex.Tests
{
    /// <summary>The configuration upgrade, the metadata structure and the configuration builders on a stand-in vault.</summary>
    public class StructureTests
    {
        /// <summary>
        /// The older layout keeps the access token directly in ZalnomexConnectionSettings;
        /// CommandTests also uses this configuration.
        /// </summary>
        public const string OldConfiguration = @"{
  ""EnableVAF"": true,
  ""ZalnomexConnectionSettings"": { ""ZalnomexApiUrl"": ""http://127.0.0.1:8080/"", ""ZalnomexServiceAccountEmail"": ""service@example.com"", ""ZalnomexAccessToken"": ""integration-token"" },
  ""ZalnomexGlobalSettings"": { ""ZalnomexId"": ""PD.M-FilesPluginForZalnomex.TextZalnomexID"", ""EnableZalnomexPermissionsCheck"": false,
    ""SyncItemsSchedule"": { ""Enabled"": true, ""Triggers"": [ { ""Type"": ""Daily"", ""TriggerTimes"": [ ""02:00"" ] } ] } },
  ""HubConfiguration"": { ""CreateOrUpdateRules"": [ { ""Name"": ""Hubs"", ""OTHub"": ""OT.M-FilesPluginForZalnomex.Hub"" } ] }
}";

        /// <summary>
        /// full adds the optional types, lists, properties and filters and uses FullClasses;
        /// otherwise only the mandatory lists with MinimalClasses.
        /// </summary>
        internal static Vault VaultWithStructure(bool full = false)
        {
            var vault = new Vault();
            var manager = new MetadataStructureManager(vault);
            if (full)
                manager.CreateMetadataStructure(D.MandatoryObjectTypes.Concat(D.OptionalObjectTypes), D.MandatoryValueLists.Concat(D.OptionalValueLists),
                    D.MandatoryPropertyDefs.Concat(D.OptionalPropertyDefs), D.MandatoryLookupPropertyDefs.Concat(D.OptionalLookupPropertyDefs),
                    D.MandatoryLookupPropertyDefFilters.Concat(D.OptionalLookupPropertyDefFilters), D.FullClasses);
            else
                manager.CreateMetadataStructure(D.MandatoryObjectTypes, D.MandatoryValueLists, D.MandatoryPropertyDefs, D.MandatoryLookupPropertyDefs,
                    D.MandatoryLookupPropertyDefFilters, D.MinimalClasses);
            return vault;
        }

        [Fact]
        public void PreviousVersionIsUpgradedOnLoad()
        {
            var application = new VaultApplication();
            application.Install(new Vault());
            application.SaveConfiguration(OldConfiguration);

            var configuration = application.Configuration;
            Assert.True(configuration.EnableVAF);
            // The upgrade sets AuthenticationKind to "0" and moves the token under
            // ZalnomexIntegrationAccount.
            Assert.Equal("0", configuration.ZalnomexConnectionSettings.AuthenticationKind);
            Assert.Equal("http://127.0.0.1:8080/", configuration.ZalnomexConnectionSettings.ZalnomexApiUrl);
            Assert.Equal("integration-token", configuration.ZalnomexConnectionSettings.ZalnomexIntegrationAccount.ZalnomexAccessToken);
            Assert.Equal("02:00", configuration.ZalnomexGlobalSettings.SyncItemsSchedule.Triggers.Single().TriggerTimes.Single());
            Assert.Equal("Hubs", configuration.HubConfiguration.CreateOrUpdateRules.Single().Name);

            // Saved again in the current version, it loads as it is.
            application.SaveConfiguration(application.ConfigurationJson);
            // After the save in the current format, the token is still where the upgrade put it.
            Assert.Equal("integration-token", application.Configuration.ZalnomexConnectionSettings.ZalnomexIntegrationAccount.ZalnomexAccessToken);
        }

        [Fact]
        public void MandatoryStructureIsCreatedOnce()
        {
            var vault = VaultWithStructure();
            // Returns -1 when no item of that kind has the alias.
            int Id(MFMetadataStructureItem kind, string alias) => vault.GetMetadataStructureItemIDByAlias(kind, alias);

            var hubType = Id(MFMetadataStructureItem.MFMetadataStructureItemObjectType, Aliases.OTHub);
            Assert.NotEqual(-1, hubType);
            var statusList = Id(MFMetadataStructureItem.MFMetadataStructureItemValueList, Aliases.VLHubStatus);
            // The status items are created in this order: Active, Inactive, Design.
            Assert.Equal(new[] { "Active", "Inactive", "Design" }, vault.ValueListItemOperations.GetValueListItems(statusList).Select(i => i.Name));
            var statusProperty = vault.PropertyDefOperations.GetPropertyDef(Id(MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, Aliases.PDLookupHubStatus));
            Assert.Equal(statusList, statusProperty.ValueList);
            // For a lookup property, ValueList holds the object type it points at; here that is
            // the hub type.
            Assert.Equal(hubType, vault.PropertyDefOperations.GetPropertyDef(Id(MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, Aliases.PDHubDefault)).ValueList);

            var hubClass = vault.ClassOperations.GetObjectClass(Id(MFMetadataStructureItem.MFMetadataStructureItemClass, Aliases.CLHub));
            Assert.Equal(Id(MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, Aliases.PDHubName), hubClass.NamePropertyDef);
            Assert.Contains(hubClass.AssociatedPropertyDefs.Cast<AssociatedPropertyDef>(), a => a.PropertyDef == statusProperty.ID);

            // Each mandatory filter ends up as exactly one static filter condition on its lookup
            // property.
            foreach (var filter in D.MandatoryLookupPropertyDefFilters)
                Assert.Equal(1, vault.PropertyDefOperations.GetPropertyDef(vault.PropertyDefOperations.GetPropertyDefIDByAlias(filter.LookupPropertyAlias)).StaticFilter.Count);

            // A second run with the same lists leaves the item count and the three status items
            // unchanged.
            int count = Count(vault);
            new MetadataStructureManager(vault).CreateMetadataStructure(D.MandatoryObjectTypes, D.MandatoryValueLists, D.MandatoryPropertyDefs, D.MandatoryLookupPropertyDefs,
                D.MandatoryLookupPropertyDefFilters, D.MinimalClasses);
            Assert.Equal(count, Count(vault));
            Assert.Equal(3, vault.ValueListItemOperations.GetValueListItems(statusList).Count);
        }

        /// <summary>How many object types, value lists, property definitions and classes the vault has.</summary>
        private static int Count(Vault vault) => Enumerable.Range(0, 2000).Count(i =>
            Exists(() => vault.PropertyDefOperations.GetPropertyDef(i)) || Exists(() => vault.ObjectTypeOperations.GetObjectType(i)) || Exists(() => vault.ClassOperations.GetObjectClass(i)));

        /// <summary>
        /// Any exception counts as the item not existing.
        /// </summary>
        private static bool Exists(System.Action action)
        {
            try { action(); return true; } catch { return false; }
        }

        [Fact]
        public void BuiltConfigurationsResolve()
        {
            var vault = VaultWithStructure(full: true);
            var application = new VaultApplication();
            application.Install(vault);
            // An earlier configuration with token "kept", standing for options saved before.
            var old = new MinimalConfigurationBuilder(vault).BuildConfiguration();
            old.ZalnomexConnectionSettings.ZalnomexIntegrationAccount.ZalnomexAccessToken = "kept";

            foreach (var configuration in new[] { new MinimalConfigurationBuilder(vault).BuildConfiguration(), new FullConfigurationBuilder(vault).BuildConfiguration() })
            {
                // Maps the configuration's aliases to ids in this vault.
                application.ResolveIdentifiers(configuration);
                Assert.True(configuration.ZalnomexGlobalSettings.ZalnomexId.IsResolved);
                var hubRule = configuration.HubConfiguration.CreateOrUpdateRules.Single();
                Assert.True(hubRule.OTHub.IsResolved);
                Assert.True(configuration.HubConfiguration.HubStatusConfiguration.HubActiveStatus.IsResolved);
                var internalCondition = configuration.HubUserConfiguration.CreateOrUpdateRules.Single().ConditionForInternalUser.Single();
                // The internal-user condition tests the PDInternalUserRule property.
                Assert.Equal(vault.PropertyDefOperations.GetPropertyDefIDByAlias(Aliases.PDInternalUserRule), internalCondition.Expression.PropertyDef.ID);

                // For both builders, SaveOldOptions carries the earlier token into the new
                // configuration.
                var saved = new MinimalConfigurationBuilder(vault).SaveOldOptions(configuration, old);
                Assert.Equal("kept", saved.ZalnomexConnectionSettings.ZalnomexIntegrationAccount.ZalnomexAccessToken);
            }
        }
    }
}

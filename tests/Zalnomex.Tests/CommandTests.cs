/*
 * Runs the admin commands the way the host does: look the command up by ID among GetCommands,
 * execute it on PermanentVault, then drain the queued tasks with RunPendingTasks and require every
 * result to end in ": done". One test imports the structure and configuration into an empty vault
 * saved with the old configuration format; the other checks that the hub URL repair rewrites only
 * hubs whose URL differs from BaseUrl plus "Hub/" plus the hub's id.
 */
using MFilesAPI;
using System;
using System.Linq;
using Xunit;
using Zalnomex.Stub;
using Zalnomex.VAF;
using Zalnomex.VAF.Classes.MetadataStructure;

namespace Zalnomex.Tests
{
    /// <summary>The admin commands, run as the host runs them: by id, then the tasks they queue.</summary>
    public class CommandTests : IClassFixture<ServerFixture>
    {
        private readonly ZalnomexServer server;

        public CommandTests(ServerFixture fixture)
        {
            server = fixture.Server;
        }

        private static void Run(VaultApplication application, string id)
        {
            // Single throws if no command, or more than one, has this ID.
            application.GetCommands(null).Single(c => c.ID == id).Execute(application.PermanentVault);
            // Assert.All passes on an empty sequence, so a command that queues no tasks also
            // passes.
            Assert.All(application.RunPendingTasks(), result => Assert.EndsWith(": done", result));
        }

        [Fact]
        public void ImportOnAnEmptyVaultKeepsTheConnection()
        {
            var application = new VaultApplication();
            application.Install(new Vault());
            // The old-format configuration from StructureTests, which is upgraded when it is
            // loaded.
            application.SaveConfiguration(StructureTests.OldConfiguration);

            Run(application, "cmdImportRequiredMetadataAndConfiguration");

            // -1 means the alias is not found; after the import the user object type exists.
            Assert.NotEqual(-1, application.PermanentVault.GetMetadataStructureItemIDByAlias(MFMetadataStructureItem.MFMetadataStructureItemObjectType, Aliases.OTZalnomexUser));
            var configuration = application.Configuration;
            // IsResolved shows that the configuration's aliases now point at items the import
            // created.
            Assert.True(configuration.HubConfiguration.CreateOrUpdateRules.Single().OTHub.IsResolved);
            Assert.True(configuration.HubUserConfiguration.CreateOrUpdateRules.Single().HubInvitedUsersProperty.IsResolved);
            // The token from the old settings ends up under ZalnomexIntegrationAccount and
            // survives the import.
            Assert.Equal("integration-token", configuration.ZalnomexConnectionSettings.ZalnomexIntegrationAccount.ZalnomexAccessToken);
            Assert.Equal("http://127.0.0.1:8080/", configuration.ZalnomexConnectionSettings.ZalnomexApiUrl);
        }

        [Fact]
        public void RepairMendsOnlyWrongHubUrls()
        {
            var application = ApplicationTests.Started(server, enabled: false);
            Guid wrongId = Guid.NewGuid(), rightId = Guid.NewGuid();
            var wrong = ApplicationTests.Create(application, Aliases.OTHub, (Aliases.PDZalnomexID, MFDataType.MFDatatypeText, wrongId.ToString()), (Aliases.PDHubURL, MFDataType.MFDatatypeText, "http://wrong/"));
            var right = ApplicationTests.Create(application, Aliases.OTHub, (Aliases.PDZalnomexID, MFDataType.MFDatatypeText, rightId.ToString()), (Aliases.PDHubURL, MFDataType.MFDatatypeText, $"{server.BaseUrl}Hub/{rightId}"));

            Run(application, "cmdRepairHubUrl");

            var mended = ApplicationTests.Latest(application, wrong);
            Assert.Equal($"{server.BaseUrl}Hub/{wrongId}", mended.GetPropertyText(application.Configuration.HubConfiguration.HubUrlProperty));
            // Version 1 shows the correct hub was never checked in again.
            Assert.Equal(1, ApplicationTests.Latest(application, right).Version);
        }
    }
}

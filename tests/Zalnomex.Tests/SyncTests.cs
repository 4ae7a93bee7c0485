/*
 * Checks the scheduled pull from the stub server and the language value list, driving the
 * application as the host would by running a schedule and then its queued tasks. Every test in the
 * class shares one ZalnomexServer through the xUnit class fixture, so records created in one test
 * stay on the server for the next. The sync test creates vault objects, edits the matching server
 * records directly and then syncs. It then asserts that the vault objects carry the edits and that
 * a second, idle sync writes no new version.
 */
using MFiles.VAF.Common;
using MFilesAPI;
using System;
using System.Linq;
using Xunit;
using Zalnomex.Stub;
using Zalnomex.VAF;
using Zalnomex.VAF.Classes.MetadataStructure;
using static Zalnomex.Tests.ApplicationTests;

namespace Zalnomex.Tests
{
    /// <summary>The scheduled sync and the language list, run as the host runs a schedule and its tasks.</summary>
    public class SyncTests : IClassFixture<ServerFixture>
    {
        private readonly ZalnomexServer server;

        public SyncTests(ServerFixture fixture)
        {
            server = fixture.Server;
        }

        /// <summary>
        /// Queues the sync-items schedule and then drains the task queue, requiring each result to
        /// end with ": done". Assert.All also passes when no task was queued.
        /// </summary>
        private static void Sync(VaultApplication application)
        {
            application.RunSchedule(VaultApplication.TaskTypeSyncItems);
            Assert.All(application.RunPendingTasks(), result => Assert.EndsWith(": done", result));
        }

        [Fact]
        public void SyncPullsHubsUsersAndGroups()
        {
            var application = Started(server, full: true);
            var user = Create(application, Aliases.OTZalnomexUser, ("0", MFDataType.MFDatatypeText, "Sara Sync"), (Aliases.PDEmailAddress, MFDataType.MFDatatypeText, "sara.sync@example.com"),
                (Aliases.PDFirstName, MFDataType.MFDatatypeText, "Sara"), (Aliases.PDLastName, MFDataType.MFDatatypeText, "Sync"));
            var joined = Create(application, Aliases.OTZalnomexUser, ("0", MFDataType.MFDatatypeText, "Jon Joined"), (Aliases.PDEmailAddress, MFDataType.MFDatatypeText, "jon.joined@example.com"),
                (Aliases.PDFirstName, MFDataType.MFDatatypeText, "Jon"), (Aliases.PDLastName, MFDataType.MFDatatypeText, "Joined"));
            // Single throws unless the server holds exactly one room flagged as a template.
            var template = Create(application, Aliases.OTHubTemplate, (Aliases.PDZalnomexID, MFDataType.MFDatatypeText, server.Rooms.Values.Single(r => r.Template).Id.ToString()));
            var hub = Create(application, Aliases.OTHub, (Aliases.PDHubName, MFDataType.MFDatatypeText, "Sync hub"), (Aliases.PDHubTemplateDefault, MFDataType.MFDatatypeLookup, template.ID));
            var group = Create(application, Aliases.OTZalnomexUserGroup, ("0", MFDataType.MFDatatypeText, "Sync group"), (Aliases.PDZalnomexUserDefault, MFDataType.MFDatatypeMultiSelectLookup, new[] { user.ID }));
            // Drains the tasks queued by the creations, so that only tasks from the later sync are
            // pending when Sync runs.
            application.RunPendingTasks();

            // These edits go straight into the stub server's records rather than through the
            // vault, so only a pull during Sync can bring them back into the vault objects.
            server.Rooms[IdOf(application, hub)].Name = "Renamed hub";
            server.Accounts[IdOf(application, user)].FirstName = "Sarah";
            server.Groups[IdOf(application, group)].Members.Add(IdOf(application, joined));
            Sync(application);

            var hubRule = application.Configuration.HubConfiguration.CreateOrUpdateRules[0];
            Assert.Equal("Renamed hub", Latest(application, hub).GetPropertyText(hubRule.HubNameProperty));
            Assert.Equal("Sarah", Latest(application, user).GetPropertyText(application.Configuration.HubUserConfiguration.FirstNameProperty));
            // Group members are read from the property named by HubInvitedUsersProperty. They are
            // sorted so that the check does not depend on lookup order.
            var members = Latest(application, group).GetLookups(application.Configuration.HubUserConfiguration.CreateOrUpdateRules[0].HubInvitedUsersProperty).Cast<Lookup>().Select(l => l.Item);
            Assert.Equal(new[] { user.ID, joined.ID }, members.OrderBy(i => i));

            // A second sync with no server-side change must leave the hub at the same version, so
            // an unchanged record causes no write.
            int version = Latest(application, hub).Version;
            Sync(application);
            Assert.Equal(version, Latest(application, hub).Version);
        }

        [Fact]
        public void LanguageListMapsLocales()
        {
            var application = Started(server, full: true);
            // Startup tasks must all finish first, because the language value list is filled from
            // them.
            Assert.All(application.RunPendingTasks(), result => Assert.EndsWith(": done", result));
            var vault = application.PermanentVault;
            int languageList = vault.GetMetadataStructureItemIDByAlias(MFMetadataStructureItem.MFMetadataStructureItemValueList, Aliases.VLMFilesZalnomexLanguage);
            // Names are sorted before comparing, so the order of the value list items does not
            // matter.
            Assert.Equal(new[] { "English", "Suomi" }, vault.ValueListItemOperations.GetValueListItems(languageList).Cast<ValueListItem>().Select(i => i.Name).OrderBy(n => n));

            // The lookup ID inside the returned property value is what picks the Finnish item for
            // the new user.
            var finnish = application.GetUpdatedLanguageProperty(vault, "fi");
            var user = Create(application, Aliases.OTZalnomexUser, ("0", MFDataType.MFDatatypeText, "Lars Lang"), (Aliases.PDEmailAddress, MFDataType.MFDatatypeText, "lars.lang@example.com"),
                (Aliases.PDFirstName, MFDataType.MFDatatypeText, "Lars"), (Aliases.PDLastName, MFDataType.MFDatatypeText, "Lang"), (Aliases.PDLookupLanguageInZalnomex, MFDataType.MFDatatypeLookup, finnish.TypedValue.GetLookupID()));
            // The locale is checked twice: once as the application reads it from the vault object,
            // and once on the server account that the creation produced.
            Assert.Equal("fi", application.GetSelectedLanguageLocale(user));
            Assert.Equal("fi", server.Accounts[IdOf(application, user)].Locale);
        }
    }
}

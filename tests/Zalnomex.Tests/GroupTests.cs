/*
 * Checks that user group objects in the vault stay in step with server groups, on a vault with the
 * full structure and configuration. The helpers create users and groups through ApplicationTests'
 * Create and CreateAs, and GroupOf maps a group object to the server's Group through IdOf. The
 * tests cover company and hub groups, member changes in both directions and a creator who lacks
 * the needed right.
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
    /// <summary>User group objects created and changed through the host's calls, with the full structure and configuration.</summary>
    public class GroupTests : IClassFixture<ServerFixture>
    {
        private readonly ZalnomexServer server;

        public GroupTests(ServerFixture fixture)
        {
            server = fixture.Server;
        }

        /// <summary>
        /// "0" is M-Files' built-in name-or-title property id.
        /// </summary>
        private static ObjVerEx User(VaultApplication application, string email) =>
            Create(application, Aliases.OTZalnomexUser, (Aliases.PDEmailAddress, MFDataType.MFDatatypeText, email), ("0", MFDataType.MFDatatypeText, "Group Member"),
                (Aliases.PDFirstName, MFDataType.MFDatatypeText, "Group"), (Aliases.PDLastName, MFDataType.MFDatatypeText, "Member"));

        /// <summary>
        /// hub -1 leaves the hub lookup empty (null), which makes a company-wide group; CreateAs
        /// checks the object in as the given login.
        /// </summary>
        private static ObjVerEx Group(VaultApplication application, string login, string name, int[] users, int hub = -1) =>
            CreateAs(application, login, Aliases.OTZalnomexUserGroup, ("0", MFDataType.MFDatatypeText, name),
                (Aliases.PDZalnomexUserDefault, MFDataType.MFDatatypeMultiSelectLookup, users),
                (Aliases.PDLookupHubSelectorForHubGroup, MFDataType.MFDatatypeLookup, hub == -1 ? null : (object)hub));

        /// <summary>
        /// Throws if the object's id has no group on the server.
        /// </summary>
        private Zalnomex.Stub.Group GroupOf(VaultApplication application, ObjVerEx group) =>
            server.Groups[IdOf(application, group)];


        [Fact]
        public void NewCompanyGroupGetsItsMembers()
        {
            var application = Started(server, full: true);
            var (first, second) = (User(application, "member.one@example.com"), User(application, "member.two@example.com"));
            var group = GroupOf(application, Group(application, "admin", "Company group", new[] { first.ID, second.ID }));
            Assert.Equal(Guid.Empty, group.RoomId);
            // Both sides are sorted, so member order does not matter.
            Assert.Equal(new[] { IdOf(application, first), IdOf(application, second) }.OrderBy(g => g), group.Members.OrderBy(g => g));
        }

        [Fact]
        public void HubGroupIsMadeInTheSelectedHub()
        {
            // The hub object is made while the application is disabled and carries the id of a
            // room added directly to the server; Enable follows before the group is created.
            var application = Started(server, full: true, enabled: false);
            var room = server.AddRoom("Group hub", null, null);
            var hub = Create(application, Aliases.OTHub, (Aliases.PDHubName, MFDataType.MFDatatypeText, "Group hub"), (Aliases.PDZalnomexID, MFDataType.MFDatatypeText, room.Id.ToString()));
            Enable(application);

            Assert.Equal(room.Id, GroupOf(application, Group(application, "admin", "Hub group", new int[0], hub.ID)).RoomId);
        }

        [Fact]
        public void MembersSyncBothWays()
        {
            var application = Started(server, full: true);
            var (kept, removed, joined) = (User(application, "kept.member@example.com"), User(application, "removed.member@example.com"), User(application, "joined.member@example.com"));
            var groupObject = Group(application, "admin", "Synced group", new[] { kept.ID, removed.ID });
            var group = GroupOf(application, groupObject);

            // Dropping a member in the vault removes it on the server, leaving only the kept user.
            var changed = application.CheckInChanges(application.PermanentVault.AddLoginAccount("admin", "admin").UserID, groupObject.ObjID,
                o => o.SetProperty(application.PermanentVault.PropertyDefOperations.GetPropertyDefIDByAlias(Aliases.PDZalnomexUserDefault), MFDataType.MFDatatypeMultiSelectLookup, new[] { kept.ID }));
            Assert.Equal(new[] { IdOf(application, kept) }, group.Members);

            // A member added on the server is pulled into the object by a check-in with no
            // changes, read through the first hub user rule's invited-users property.
            group.Members.Add(IdOf(application, joined));
            changed = application.CheckInChanges(application.PermanentVault.AddLoginAccount("admin", "admin").UserID, groupObject.ObjID, o => { });
            var members = changed.GetLookups(application.Configuration.HubUserConfiguration.CreateOrUpdateRules[0].HubInvitedUsersProperty).Cast<Lookup>().Select(l => l.Item);
            Assert.Equal(new[] { kept.ID, joined.ID }, members.OrderBy(i => i));
        }

        [Fact]
        public void RefusedCreationLeavesTheComment()
        {
            // rightsCheck turns on the permission check; the account added below has no right to
            // create groups.
            var application = Started(server, full: true, rightsCheck: true);
            server.AddAccount("no.groups@example.com", "Nils", "Groups", true);
            int groups = server.Groups.Count;

            var group = Group(application, "no.groups@example.com", "Refused group", new int[0]);

            // No server group is created, yet the object exists and its class assignment comment
            // names the "Administrator" right.
            Assert.Equal(groups, server.Groups.Count);
            Assert.Contains("Administrator", group.GetPropertyText((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClassAssignmentComment));
        }
    }
}

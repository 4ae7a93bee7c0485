/*
 * Checks hub objects against server rooms through the host's calls, on a vault with the full
 * structure and configuration. HubWithPeople builds a hub whose users are the service account and
 * one member, runs the queued tasks and returns the matching server room; Change checks one
 * property in as "admin". Creation writes the name, status, owner and URL at once, while
 * invitations and admin changes run in queued tasks. Refusals throw Exception with a resource
 * message and leave the room count or object version as it was.
 */
using MFiles.VAF.Common;
using MFilesAPI;
using System;
using System.Linq;
using Xunit;
using Zalnomex.Stub;
using Zalnomex.VAF;
using Zalnomex.VAF.Classes.MetadataStructure;
using Zalnomex.VAF.Properties;
using static Zalnomex.Tests.ApplicationTests;

namespace Zalnomex.Tests
{
    /// <summary>Hub objects created through the host's calls, with the full structure and configuration.</summary>
    public class HubTests : IClassFixture<ServerFixture>
    {
        private readonly ZalnomexServer server;

        public HubTests(ServerFixture fixture)
        {
            server = fixture.Server;
        }

        /// <summary>
        /// Each call makes a new template object that points at the server's only template room.
        /// </summary>
        private ObjVerEx Template(VaultApplication application) =>
            Create(application, Aliases.OTHubTemplate, (Aliases.PDZalnomexID, MFDataType.MFDatatypeText, server.Rooms.Values.Single(r => r.Template).Id.ToString()));

        /// <summary>
        /// id goes into the ZalnomexID text property, and null leaves it empty; every user made
        /// here has the internal-user flag set.
        /// </summary>
        private static ObjVerEx User(VaultApplication application, string email, string id = null) =>
            Create(application, Aliases.OTZalnomexUser, (Aliases.PDEmailAddress, MFDataType.MFDatatypeText, email), (Aliases.PDZalnomexID, MFDataType.MFDatatypeText, id),
                (Aliases.PDFirstName, MFDataType.MFDatatypeText, "Hub"), (Aliases.PDLastName, MFDataType.MFDatatypeText, "User"), ("0", MFDataType.MFDatatypeText, "Hub User"), (Aliases.PDInternalUserRule, MFDataType.MFDatatypeBoolean, true));

        /// <summary>
        /// A hub made with the service account's user object (made before the application was enabled, as it exists in
        /// Zalnomex already) and one more user as its users.
        /// </summary>
        private (VaultApplication Application, ObjVerEx Hub, ObjVerEx Service, ObjVerEx Member, Zalnomex.Stub.Room Room) HubWithPeople(string email)
        {
            var application = Started(server, full: true, enabled: false);
            var service = User(application, "service@example.com", server.ServiceAccountId.ToString());
            Enable(application);
            var member = User(application, email);
            var hub = Create(application, Aliases.OTHub, (Aliases.PDHubName, MFDataType.MFDatatypeText, "Zeus"),
                (Aliases.PDHubTemplateDefault, MFDataType.MFDatatypeLookup, Template(application).ID),
                (Aliases.PDZalnomexUserDefault, MFDataType.MFDatatypeMultiSelectLookup, new[] { service.ID, member.ID }));
            // Invitations are queued tasks, so they run before the room is returned.
            application.RunPendingTasks();
            return (application, hub, service, member, server.Rooms[IdOf(application, hub)]);
        }

        /// <summary>
        /// Checks one property change in as "admin" and returns the new version.
        /// </summary>
        private static ObjVerEx Change(VaultApplication application, ObjVerEx obj, string alias, MFDataType type, object value) =>
            application.CheckInChanges(application.PermanentVault.AddLoginAccount("admin", "admin").UserID, obj.ObjID,
                o => o.SetProperty(application.PermanentVault.PropertyDefOperations.GetPropertyDefIDByAlias(alias), type, value));


        [Fact]
        public void NewHubGetsItsRoomAndPeople()
        {
            var application = Started(server, full: true);
            var statuses = application.Configuration.HubConfiguration.HubStatusConfiguration;
            var (first, second, admin) = (User(application, "hub.first@example.com"), User(application, "hub.second@example.com"), User(application, "hub.admin@example.com"));
            // An account that is switched off, added straight to the server and made admin in the
            // template room; its copy in the new room must end up with no room roles.
            var disabled = new Account { Email = "hub.disabled@example.com", Internal = true, Enabled = false };
            server.Accounts.Add(disabled.UserId, disabled);
            server.Rooms.Values.Single(r => r.Template).Identities[disabled.UserId] = new RoomIdentity { RoomAdmin = true };

            var hub = Create(application, Aliases.OTHub, (Aliases.PDHubName, MFDataType.MFDatatypeText, "Apollo"),
                (Aliases.PDHubTemplateDefault, MFDataType.MFDatatypeLookup, Template(application).ID),
                (Aliases.PDLookupHubStatus, MFDataType.MFDatatypeLookup, (int)statuses.HubDesignStatus),
                (Aliases.PDZalnomexUserDefault, MFDataType.MFDatatypeMultiSelectLookup, new[] { first.ID, second.ID }),
                (Aliases.PDLookupHubAdminUsers, MFDataType.MFDatatypeMultiSelectLookup, new[] { admin.ID }));

            var room = server.Rooms[IdOf(application, hub)];
            // The status lookup comes through to the room as "Design".
            Assert.Equal(("Apollo", "Design"), (room.Name, room.Status));
            // The service account owns the new room.
            Assert.True(room.Identities[server.ServiceAccountId].RoomOwner);
            // The URL written back to the object is BaseUrl plus "Hub/" plus the room id.
            Assert.Equal($"{server.BaseUrl}Hub/{room.Id}", hub.GetPropertyText(application.Configuration.HubConfiguration.HubUrlProperty));
            Assert.Equal((int)statuses.HubDesignStatus, hub.GetLookupID(application.Configuration.HubConfiguration.HubStatusProperty));

            // Users and admins join only in these queued tasks, not during creation.
            Assert.All(application.RunPendingTasks(), result => Assert.EndsWith(": done", result));
            Assert.Contains(IdOf(application, first), room.Identities.Keys);
            Assert.Contains(IdOf(application, second), room.Identities.Keys);
            Assert.True(room.Identities[IdOf(application, admin)].RoomAdmin);
            Assert.Empty(room.Identities[disabled.UserId].RoomRoles);
        }

        [Fact]
        public void HubWithoutTemplateIsRefused()
        {
            var application = Started(server, full: true);
            int rooms = server.Rooms.Count;
            // Creating a hub without a template throws the resource message and creates no room.
            var refusal = Assert.Throws<Exception>(() => Create(application, Aliases.OTHub, (Aliases.PDHubName, MFDataType.MFDatatypeText, "No template")));
            Assert.Equal(Resources.ErrorText_MissingRequiredTemplateForNewHub, refusal.Message);
            Assert.Equal(rooms, server.Rooms.Count);
        }

        [Fact]
        public void CreatorWithoutTheRightGetsTheComment()
        {
            var application = Started(server, full: true, rightsCheck: true);
            var template = Create(application, Aliases.OTHubTemplate, (Aliases.PDZalnomexID, MFDataType.MFDatatypeText, server.Rooms.Values.Single(r => r.Template).Id.ToString()));
            server.AddAccount("no.creator@example.com", "Nora", "Creator", true);
            int rooms = server.Rooms.Count;

            // The creator lacks the room creator right: the object is saved, but no room is made,
            // the class assignment comment names "Room Creator" and no Zalnomex id is set.
            var hub = CreateAs(application, "no.creator@example.com", Aliases.OTHub, (Aliases.PDHubName, MFDataType.MFDatatypeText, "Refused"),
                (Aliases.PDHubTemplateDefault, MFDataType.MFDatatypeLookup, template.ID));

            Assert.Equal(rooms, server.Rooms.Count);
            Assert.Contains("Room Creator", hub.GetPropertyText((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClassAssignmentComment));
            Assert.Null(application.GetZalnomexId(hub, out _));
        }

        [Fact]
        public void HubChangesGoBothWays()
        {
            var (application, hub, _, _, room) = HubWithPeople("both.ways@example.com");
            // A rename in the vault reaches the room at once, without running tasks.
            Change(application, hub, Aliases.PDHubName, MFDataType.MFDatatypeText, "Zeus Two");
            Assert.Equal("Zeus Two", room.Name);

            // Changes made on the server come back on the next check-in; setting the URL to its
            // correct value is just the change that triggers it.
            room.Name = "Renamed in Zalnomex";
            room.Status = "Design";
            var changed = Change(application, hub, Aliases.PDHubURL, MFDataType.MFDatatypeText, $"{server.BaseUrl}Hub/{room.Id}");
            Assert.Equal("Renamed in Zalnomex", changed.GetPropertyText(application.Configuration.HubConfiguration.CreateOrUpdateRules[0].HubNameProperty));
            Assert.Equal((int)application.Configuration.HubConfiguration.HubStatusConfiguration.HubDesignStatus, changed.GetLookupID(application.Configuration.HubConfiguration.HubStatusProperty));
        }

        [Fact]
        public void AdminAddedInTheVaultBecomesRoomAdmin()
        {
            var (application, hub, service, member, room) = HubWithPeople("new.admin@example.com");
            // Adding the member to the admins takes effect once the queued tasks run.
            Change(application, hub, Aliases.PDLookupHubAdminUsers, MFDataType.MFDatatypeMultiSelectLookup, new[] { service.ID, member.ID });
            Assert.All(application.RunPendingTasks(), result => Assert.EndsWith(": done", result));
            Assert.True(room.Identities[IdOf(application, member)].RoomAdmin);
        }

        [Fact]
        public void ServiceAccountCannotBeRemoved()
        {
            var (application, hub, _, member, _) = HubWithPeople("stays.user@example.com");
            int version = Latest(application, hub).Version;
            // Dropping the service account from the users throws, and the unchanged version shows
            // the check-in was refused.
            var refusal = Assert.Throws<Exception>(() => Change(application, hub, Aliases.PDZalnomexUserDefault, MFDataType.MFDatatypeMultiSelectLookup, new[] { member.ID }));
            Assert.Equal(Resources.ErrorText_CannotRemoveServiceAccount, refusal.Message);
            Assert.Equal(version, Latest(application, hub).Version);
        }

        [Fact]
        public void DeletingTheHubDeletesTheRoom()
        {
            var (application, hub, _, _, room) = HubWithPeople("deleted.hub@example.com");
            // Deleting the object queues a task that deletes the room.
            application.DeleteObject(application.PermanentVault.AddLoginAccount("admin", "admin").UserID, hub.ObjID);
            Assert.All(application.RunPendingTasks(), result => Assert.EndsWith(": done", result));
            Assert.False(server.Rooms.ContainsKey(room.Id));
        }
    }
}

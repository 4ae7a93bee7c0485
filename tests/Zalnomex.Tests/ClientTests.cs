/*
 * Exercises ZalnomexClient's account, group, room, access and application sign-in calls against
 * the in-process server that ServerFixture starts. xUnit shares one fixture across all tests of
 * the class, so every test uses its own e-mail addresses and room names, because whatever one test
 * creates stays on the server for the others. Most calls report failure through an out error whose
 * Name carries the server's error code, and the tests check both the return value and that error.
 * The sign-in test builds clients over a Vault instead and reads the cached token back through
 * StorageManager.
 */
using MFiles.VAF.Configuration.Logging;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Zalnomex.API.Client;
using Zalnomex.API.Client.DTO;
using Zalnomex.Stub;
using Zalnomex.VAF.Utility;

namespace Zalnomex.Tests
{
    /// <summary>ZalnomexClient against the Zalnomex stand-in.</summary>
    public class ClientTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// Kept so tests can reach Server directly, for its BaseUrl, its company id and to seed
        /// room data the client has no call for.
        /// </summary>
        private readonly ServerFixture fixture;
        private readonly ZalnomexClient client;

        public ClientTests(ServerFixture fixture)
        {
            this.fixture = fixture;
            // xUnit makes a new class instance per test, so each test gets a fresh client but
            // talks to the same server.
            client = fixture.Client();
        }

        /// <summary>
        /// Id of the room flagged as a template; Single throws unless exactly one exists, and
        /// ServerFixture registers one template.
        /// </summary>
        private Guid Template => fixture.Server.Rooms.Values.Single(r => r.Template).Id;

        [Fact]
        public void Accounts()
        {
            // The first argument sets the account's Internal flag, which the reads below check:
            // true here, false for the second account.
            var id = client.CreateZalnomexUser(true, "anna@example.com", "Anna", "Berg", "123", "en", out var error);
            Assert.Null(error);
            var externalId = client.CreateZalnomexUser(false, "ext@example.com", "Ext", "Ernal", null, null, out error);
            Assert.Null(error);
            // Reusing an address fails: the call returns Guid.Empty instead of an id and fills
            // error.
            Assert.Equal(Guid.Empty, client.CreateZalnomexUser(true, "anna@example.com", "A", "B", null, null, out error));
            Assert.Equal("ERR_EMAIL_ALREADY_USED", error.Name);

            var user = client.GetUserInZalnomex(id, out error);
            Assert.True(user.Internal);
            Assert.False(client.GetUserInZalnomex(externalId, out _).Internal);
            Assert.Equal(id, client.SearchForUser("ANNA@example.com", out _));
            // An unknown address yields null rather than Guid.Empty, together with
            // ERR_USER_NOT_FOUND.
            Assert.Null(client.SearchForUser("nobody@example.com", out error));
            Assert.Equal("ERR_USER_NOT_FOUND", error.Name);

            // Only the last name is passed; the read at the end still shows first name "Anna", so
            // null arguments leave fields unchanged.
            Assert.True(client.UpdateZalnomexUserAccountData(id, null, null, "Lind", null, out _));
            Assert.True(client.UpdateUserLanguage(id, "fi", out _));
            // "xx" is not among the languages ServerFixture registers ("en" and "fi"), so the
            // server refuses it.
            Assert.False(client.UpdateUserLanguage(id, "xx", out error));
            Assert.NotNull(error);
            // Takes the fetched user object, not its id.
            Assert.True(client.UpdateUserEnabledStatus(user, false, out _));
            user = client.GetUserInZalnomex(id, out _);
            Assert.Equal(("Anna", "Lind", "fi", false), (user.FirstName, user.LastName, user.Locale, user.Enabled));
            Assert.Contains(client.GetAllUsersInZalnomex(out _), u => u.UserId == externalId);
            Assert.True(client.TestConnection(out _));
            // A client with a token the server does not know fails the connection test with
            // ERR_INVALID_TOKEN.
            Assert.False(new ZalnomexClient(fixture.Server.BaseUrl, "wrong").TestConnection(out error));
            Assert.Equal("ERR_INVALID_TOKEN", error.Name);
        }

        [Fact]
        public void Groups()
        {
            var member = client.CreateZalnomexUser(true, "member@example.com", "Mem", "Ber", null, null, out _);
            // CreateHub returns a nullable id plus an async task id and an error; .Value throws if
            // creation failed.
            var room = client.CreateHub("Group room", out _, out _).Value;
            // Without a room the group is company-wide, and its RoomId reads back as Guid.Empty.
            var company = client.CreateZalnomexGroup("Company group", "all", null, out _).Value;
            var hubGroup = client.CreateZalnomexGroup("Hub group", "room", room, out _).Value;

            Assert.True(client.AddUserToGroup(company, member, out _));
            Assert.True(client.AddUserToGroup(hubGroup, member, out _));
            var group = client.GetGroupInZalnomex(company, out _);
            Assert.Equal(("Company group", "all", Guid.Empty), (group.Name, group.Description, group.RoomId));
            // Members carry a Kind, so the user member is picked out by Kind "User".
            Assert.Equal(member, group.Members.Single(m => m.Kind == "User").ID);
            Assert.Equal(room, client.GetGroupInZalnomex(hubGroup, out _).RoomId);
            Assert.Contains(client.GetAllGroupsInZalnomex(out _), g => g.Id == hubGroup);

            Assert.True(client.RemoveUserFromGroup(company, member, out _));
            // Removing a user who is no longer a member still returns true with no error.
            Assert.True(client.RemoveUserFromGroup(company, member, out var error));
            Assert.Null(error);
            Assert.Empty(client.GetGroupInZalnomex(company, out _).Members);
            Assert.True(client.DeleteUserGroup(company, out _));
            // Once deleted, the group reads back as null with ERR_GROUP_NOT_FOUND.
            Assert.Null(client.GetGroupInZalnomex(company, out error));
            Assert.Equal("ERR_GROUP_NOT_FOUND", error.Name);
        }

        [Fact]
        public void Rooms()
        {
            var designer = client.CreateZalnomexUser(true, "designer@example.com", "De", "Signer", null, null, out _);
            // Gives the designer a role in the template room directly on the server; the room
            // created from the template must carry it over, as the check below shows.
            fixture.Server.Rooms[Template].Identities[designer] = new RoomIdentity { RoomRoles = { "Designer" } };

            var parent = client.CreateHub("Parent", out _, out _).Value;
            // With a template and a parent, creation also returns an async task whose status the
            // server reports as "Completed".
            var room = client.CreateHub("Child", out var task, out var error, Template, parent).Value;
            Assert.Null(error);
            Assert.Equal("Completed", client.GetAsyncTaskStatus(task.Value, out _));
            Assert.Contains("Designer", client.GetHubUsers(room, out _).Single(u => u.Id == designer).RoomRoles);
            Assert.Equal(parent, client.GetHubParent("Child", room, out _));

            Assert.True(client.UpdateHubStatusInZalnomex(room, "Design", out _));
            // "Gone" is not a status the server knows, so the update fails and the status stays
            // "Design".
            Assert.False(client.UpdateHubStatusInZalnomex(room, "Gone", out _));
            Assert.Equal("Design", client.GetHubStatus(room, out _));
            Assert.True(client.UpdateNameInZalnomex(room, "Renamed", out _));
            Assert.Equal("Renamed", client.GetHubData(room, out _).Name);
            // The listing is per company, and the current description holds the renamed name.
            var info = client.GetAllHubsInZalnomex(client.GetCompanyId(out _), out _).Single(h => h.Id == room);
            Assert.Equal(("Renamed", "Design"), (info.Descriptions.Current.Name, info.Status));

            Assert.True(client.ChangeHubLogo(room, new byte[] { 1, 2, 3 }, out _));
            Assert.Equal(new byte[] { 1, 2, 3 }, client.GetHubLogo(room, out _));
            Assert.True(client.DeleteHubLogo(room, out _));
            // After the logo is deleted, reading it gives an empty array and an error rather than
            // null.
            Assert.Empty(client.GetHubLogo(room, out error));
            Assert.NotNull(error);

            Assert.True(client.DeleteHub(room, out _));
            // A second delete of the same room still succeeds without an error; only the later
            // read reports ERR_ROOM_NOT_FOUND.
            Assert.True(client.DeleteHub(room, out error));
            Assert.Null(error);
            Assert.Null(client.GetHubData(room, out error));
            Assert.Equal("ERR_ROOM_NOT_FOUND", error.Name);
        }

        [Fact]
        public void Access()
        {
            var user = client.CreateZalnomexUser(true, "access@example.com", "Ac", "Cess", null, null, out _);
            var room = client.CreateHub("Access room", out _, out _).Value;
            var service = client.GetServiceAccountId(out _);
            // A room created through the client is owned by the service account behind the
            // client's token.
            Assert.Equal(service, client.GetHubOwner(room, out _));

            Assert.True(client.InviteToHub(room, user, out _));
            // Inviting the same user again succeeds with no error, and Single below shows it made
            // no second share.
            Assert.True(client.InviteToHub(room, user, out var error));
            Assert.Null(error);
            var share = client.GetAllSharesOfUserOrGroup(room, user, out _).Single();
            Assert.Equal(user.ToString(), share.IdentityID);

            Assert.True(client.AddHubAdmin(room, user, out _));
            Assert.Contains(client.GetHubAdmins(room, out _), a => a.Id == user);
            Assert.True(client.RemoveHubAdmin(room, user, out _));
            Assert.DoesNotContain(client.GetHubAdmins(room, out _), a => a.Id == user);

            var stranger = Guid.NewGuid();
            // Role updates keyed by identity id, each with a display name; the stranger id belongs
            // to no account on the server.
            var roles = new DictionaryWithName<Guid, HubUserRoleDTO>
            {
                { user, new DictionaryWithNameData<HubUserRoleDTO>(new HubUserRoleDTO { id = user, roomRoles = new List<string> { "UserManager" } }, "user") },
                { stranger, new DictionaryWithNameData<HubUserRoleDTO>(new HubUserRoleDTO { id = stranger, roomRoles = new List<string> { "Designer" } }, "stranger") },
            };
            var failed = new Dictionary<Guid, string>();
            // Entries the server cannot apply go into failed as id and display name, while the
            // valid entry is still applied.
            client.UpdateUserRoles(room, roles, failed, out _);
            Assert.Equal("stranger", failed.Single().Value);
            Assert.Contains("UserManager", client.GetHubUsers(room, out _).Single(u => u.Id == user).RoomRoles);

            // Access is removed by share id, not by user id.
            Assert.True(client.RemoveFromHub(share.ShareID, out _));
            Assert.Empty(client.GetAllSharesOfUserOrGroup(room, user, out error));
            Assert.Null(error);
        }

        [Fact]
        public void ApplicationAccountSignIn()
        {
            var vault = new Vault();
            var logger = new ConsoleLogger();
            // Signs in through the identity provider at IssuerUrl as "vault-app" with the given
            // secret, which ServerFixture sets to "secret", and caches the token in vault storage
            // under "app".
            ZalnomexClient AppClient(string secret) => new ZalnomexClient(vault, "app", logger, fixture.Server.BaseUrl, fixture.Server.CompanyId.ToString(),
                "api://zalnomex", "vault-app", secret, fixture.Server.IssuerUrl, null, getBaseUrl: true);

            // This first call signs in and stores the access token, which the next lines read
            // back.
            Assert.NotEqual(Guid.Empty, AppClient("secret").GetServiceAccountId(out var error));
            Assert.Null(error);
            var token = new StorageManager(vault, "app").IdentityProviderAccessToken;
            Assert.False(string.IsNullOrEmpty(token));

            // The stored token is valid, so a client with a wrong secret still reuses it.
            Assert.True(AppClient("wrong").TestConnection(out _));
            // The stored token is unchanged, so no new sign-in happened.
            Assert.Equal(token, new StorageManager(vault, "app").IdentityProviderAccessToken);

            // Clearing the cached token forces a sign-in, which fails with the wrong secret,
            // leaves nothing stored and logs "invalid_client".
            new StorageManager(vault, "app").IdentityProviderAccessToken = null;
            Assert.False(AppClient("wrong").TestConnection(out error));
            Assert.Null(new StorageManager(vault, "app").IdentityProviderAccessToken);
            Assert.Contains(logger.Entries, e => e.Contains("invalid_client"));
        }
    }
}

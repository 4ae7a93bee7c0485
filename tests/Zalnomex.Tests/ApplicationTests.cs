/*
 * Tests the vault application's rights checks, rule matching and ID reading against a stub server
 * that xUnit's class fixture shares across the tests in this class. Started builds a vault with
 * metadata structure and installs the application in it. It then builds a minimal or full
 * configuration, points the connection at the stub server with the fixture's token, and saves the
 * configuration as JSON. The other helpers create objects, log in vault users and re-read objects
 * through that application. Each test registers accounts and rooms on the server before asking the
 * application about them.
 */
using MFiles.VAF.Common;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Linq;
using Xunit;
using Zalnomex.Stub;
using Zalnomex.VAF;
using Zalnomex.VAF.Classes.ConfigurationBuilder;
using Zalnomex.VAF.Classes.MetadataStructure;
using Zalnomex.VAF.Configuration;
using Zalnomex.VAF.Properties;

namespace Zalnomex.Tests
{
    /// <summary>The application's shared members, started as the host starts it, with the configuration its import builds.</summary>
    public class ApplicationTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// One server serves every test in this class, so accounts and rooms added by one test stay
        /// visible to later ones.
        /// </summary>
        private readonly ZalnomexServer server;

        public ApplicationTests(ServerFixture fixture)
        {
            server = fixture.Server;
        }

        /// <summary>
        /// The full flag selects both the vault structure and the configuration builder, so the two
        /// always match. The rightsCheck flag is false by default, so rights checks are off unless
        /// a test asks for them.
        /// </summary>
        internal static VaultApplication Started(ZalnomexServer server, bool enabled = true, bool rightsCheck = false, Action<AppConfiguration> change = null, bool full = false)
        {
            var vault = StructureTests.VaultWithStructure(full);
            var application = new VaultApplication();
            application.Install(vault);
            // The builder reads the same vault the application was installed into.
            var configuration = full ? new FullConfigurationBuilder(vault).BuildConfiguration() : new MinimalConfigurationBuilder(vault).BuildConfiguration();
            configuration.EnableVAF = enabled;
            configuration.ZalnomexConnectionSettings.AuthenticationKind = AuthenticationKind.IntegrationAccount;
            configuration.ZalnomexConnectionSettings.ZalnomexApiUrl = server.BaseUrl;
            configuration.ZalnomexConnectionSettings.ZalnomexIntegrationAccount.ZalnomexAccessToken = ServerFixture.Token;
            configuration.ZalnomexConnectionSettings.ZalnomexIntegrationAccount.ZalnomexServiceAccountEmail = "service@example.com";
            configuration.ZalnomexGlobalSettings.EnableZalnomexPermissionsCheck = rightsCheck;
            // The change callback runs after every default above, so it can override any of them,
            // and before serialisation, so its edits reach the saved JSON.
            change?.Invoke(configuration);
            // The application receives the configuration only as JSON, so changing the object
            // after this line has no effect on the application.
            application.SaveConfiguration(JsonConvert.SerializeObject(configuration));
            return application;
        }

        /// <summary>Turns the application on, as an administrator saving its configuration does.</summary>
        internal static void Enable(VaultApplication application) =>
            application.SaveConfiguration(application.ConfigurationJson.Replace("\"EnableVAF\": false", "\"EnableVAF\": true"));

        /// <summary>
        /// Version -1 makes the object be read at its latest version rather than the version
        /// captured at creation.
        /// </summary>
        internal static ObjVerEx Latest(VaultApplication application, ObjVerEx obj) => new ObjVerEx(application.PermanentVault, obj.Type, obj.ID, -1);

        /// <summary>
        /// The failure reason is discarded and .Value is taken, so this throws when the object has
        /// no usable ID instead of reporting why.
        /// </summary>
        internal static Guid IdOf(VaultApplication application, ObjVerEx obj) => application.GetZalnomexId(Latest(application, obj), out _).Value;

        /// <summary>
        /// Each call adds a login account that uses the email as both login and name, and takes
        /// that account's user ID as the current user.
        /// </summary>
        internal static EventHandlerEnvironment As(VaultApplication application, string email) =>
            new EventHandlerEnvironment { Vault = application.PermanentVault, CurrentUserID = application.PermanentVault.AddLoginAccount(email, email).UserID };

        internal static ObjVerEx Create(VaultApplication application, string typeAlias, params (string Alias, MFDataType Type, object Value)[] values) =>
            CreateAs(application, "admin", typeAlias, values);

        /// <summary>Creates an object as the vault user with that login, as the host's create does.</summary>
        internal static ObjVerEx CreateAs(VaultApplication application, string login, string typeAlias, params (string Alias, MFDataType Type, object Value)[] values)
        {
            var vault = application.PermanentVault;
            // The object type comes from its alias, and the object always gets the first class the
            // vault lists for that type.
            int type = vault.GetMetadataStructureItemIDByAlias(MFMetadataStructureItem.MFMetadataStructureItemObjectType, typeAlias);
            var properties = new PropertyValues();
            var classValue = new PropertyValue { PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass };
            classValue.TypedValue.SetValue(MFDataType.MFDatatypeLookup, vault.ClassOperations.GetObjectClassesAdmin(type).First().ID);
            properties.SetProperty(classValue);
            foreach (var (alias, dataType, value) in values)
            {
                // A key that parses as an integer is used directly as a property definition ID;
                // any other key is looked up as an alias, so "100" means property 100.
                var property = new PropertyValue { PropertyDef = int.TryParse(alias, out int id) ? id : vault.PropertyDefOperations.GetPropertyDefIDByAlias(alias) };
                property.TypedValue.SetValue(dataType, value);
                properties.SetProperty(property);
            }
            // The creating user is a login account added for the given login on every call.
            return application.CreateObject(application.PermanentVault.AddLoginAccount(login, login).UserID, type, properties);
        }

        [Fact]
        public void RightsFollowTheZalnomexAccount()
        {
            // With the permissions check off, even an email with no server account is granted
            // ModifyAccountData.
            var unchecked_ = Started(server);
            Assert.True(unchecked_.CurrentUserHasRights(As(unchecked_, "nobody@example.com"), ZalnomexOperationType.ModifyAccountData, out _));

            var application = Started(server, rightsCheck: true);
            // A room creator who is not an administrator may create a hub, but account changes
            // report "Administrator" as the missing role.
            server.AddAccount("creator@example.com", "Cleo", "Creator", true).RoomCreator = true;
            var creator = As(application, "creator@example.com");
            Assert.True(application.CurrentUserHasRights(creator, ZalnomexOperationType.CreateHub, out _));
            Assert.False(application.CurrentUserHasRights(creator, ZalnomexOperationType.ModifyAccountData, out string missing));
            Assert.Equal("Administrator", missing);

            // This account is refused despite being an administrator, because it was added with
            // false as its fourth argument, and the internal-and-enabled message is reported as
            // missing.
            server.AddAccount("guest@example.com", "Gus", "Guest", false).Admin = true;
            Assert.False(application.CurrentUserHasRights(As(application, "guest@example.com"), ZalnomexOperationType.CreateHub, out missing));
            Assert.Equal(Resources.ErrorText_CurrentUserMustBeInternalAndEnabled, missing);

            // An email with no server account makes the check throw instead of returning false.
            var stranger = As(application, "stranger@example.com");
            Assert.Equal(Resources.ErrorText_NoZalnomexUserForCurrentUser,
                Assert.Throws<Exception>(() => application.CurrentUserHasRights(stranger, ZalnomexOperationType.CreateHub, out _)).Message);
        }

        [Fact]
        public void HubOperationsFollowTheHubRole()
        {
            var application = Started(server, rightsCheck: true);
            var manager = server.AddAccount("manager@example.com", "Mia", "Manager", true);
            var room = server.AddRoom("Managed hub", null, null);
            // The manager holds only the UserManager role in this room.
            room.Identities[manager.UserId] = new RoomIdentity { RoomRoles = { "UserManager" } };
            var env = As(application, "manager@example.com");

            // The UserManager role may change access for a HubOrGroupUser target but not for a
            // HubDesigner target, where "Hub Admin" is reported missing.
            Assert.True(application.CurrentUserHasRights(env, ZalnomexOperationType.ModifyHubAccess, out _, room.Id, -1, false, false, UserOrGroupRole.HubOrGroupUser));
            Assert.False(application.CurrentUserHasRights(env, ZalnomexOperationType.ModifyHubAccess, out string missing, room.Id, -1, false, false, UserOrGroupRole.HubDesigner));
            Assert.Equal("Hub Admin", missing);
            // Passing the configured disabled status instead of -1 denies even the access change
            // allowed above.
            int inactive = application.Configuration.HubConfiguration.HubStatusConfiguration.HubDisabledStatus;
            Assert.False(application.CurrentUserHasRights(env, ZalnomexOperationType.ModifyHubAccess, out _, room.Id, inactive, false, false, UserOrGroupRole.HubOrGroupUser));
            // Changing the logo needs "Hub Designer", which UserManager lacks.
            Assert.False(application.CurrentUserHasRights(env, ZalnomexOperationType.ChangeHubLogo, out missing, room.Id));
            Assert.Equal("Hub Designer", missing);
        }

        [Fact]
        public void RuleMatchesTheTypeAndOptionalFilters()
        {
            // The callback copies the first rule without its optional filters and names the copy
            // "Internal". It uses the original's internal-user condition as the copy's filters and
            // inserts the copy ahead of the original.
            var application = Started(server, enabled: false, change: configuration =>
            {
                var allUsers = configuration.HubUserConfiguration.CreateOrUpdateRules[0];
                var internalUsers = allUsers.CopyExceptOptionalFilters();
                internalUsers.Name = "Internal";
                internalUsers.OptionalFilters = allUsers.ConditionForInternalUser;
                configuration.HubUserConfiguration.CreateOrUpdateRules.Insert(0, internalUsers);
            });

            // A hub object matches no user rule, so the result is null.
            Assert.Null(application.GetMatchingUserObjectRule(Create(application, Aliases.OTHub)));
            // With the internal-user flag true, the inserted rule matches. With the flag false,
            // another rule matches; it cannot be null, since reading .Name would throw.
            Assert.Equal("Internal", application.GetMatchingUserObjectRule(Create(application, Aliases.OTZalnomexUser, (Aliases.PDInternalUserRule, MFDataType.MFDatatypeBoolean, true))).Name);
            Assert.NotEqual("Internal", application.GetMatchingUserObjectRule(Create(application, Aliases.OTZalnomexUser, (Aliases.PDInternalUserRule, MFDataType.MFDatatypeBoolean, false))).Name);
            Assert.NotNull(application.GetMatchingHubObjectRule(Create(application, Aliases.OTHub)));
        }

        [Fact]
        public void ZalnomexIdIsReadFromTheObject()
        {
            var application = Started(server, enabled: false);
            var guid = Guid.NewGuid();
            // The local helper creates a hub with the given values and returns only the failure
            // reason.
            ZalnomexIdFailure Failure(params (string, MFDataType, object)[] values)
            {
                application.GetZalnomexId(Create(application, Aliases.OTHub, values), out var failure);
                return failure;
            }

            // With no ID property the reason is Missing, with empty text it is NoValue, and with
            // text that is not a GUID it is ValueNotGuid.
            Assert.Equal(ZalnomexIdFailure.Missing, Failure());
            Assert.Equal(ZalnomexIdFailure.NoValue, Failure((Aliases.PDZalnomexID, MFDataType.MFDatatypeText, "")));
            Assert.Equal(ZalnomexIdFailure.ValueNotGuid, Failure((Aliases.PDZalnomexID, MFDataType.MFDatatypeText, "not a guid")));
            // A GUID written in the "N" format (32 hex digits without hyphens) still reads back as
            // the same Guid, with NoFailure.
            Assert.Equal(guid, application.GetZalnomexId(Create(application, Aliases.OTHub, (Aliases.PDZalnomexID, MFDataType.MFDatatypeText, guid.ToString("N"))), out var none));
            Assert.Equal(ZalnomexIdFailure.NoFailure, none);
        }
    }
}

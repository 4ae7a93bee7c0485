/*
 * Tests user objects created and changed under chosen login accounts, then reads the stub server's
 * Account record keyed by the object's Zalnomex ID. They cover field mapping on creation and
 * refusal when no email is given. They also cover name and language edits made as separate
 * check-ins, and refusal of a change when the rights check is on and the changing account lacks
 * the right. In every refusal case the test also confirms that nothing reached the server.
 */
using MFiles.VAF.Common;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Zalnomex.API.Client.DTO;
using Zalnomex.Stub;
using Zalnomex.VAF;
using Zalnomex.VAF.Classes.MetadataStructure;
using Zalnomex.VAF.Properties;
using static Zalnomex.Tests.ApplicationTests;

namespace Zalnomex.Tests
{
    /// <summary>User objects created and changed through the host's calls, with the full structure and configuration.</summary>
    public class UserTests : IClassFixture<ServerFixture>
    {
        private readonly ZalnomexServer server;

        public UserTests(ServerFixture fixture)
        {
            server = fixture.Server;
        }

        /// <summary>
        /// Creates a user object as the given login, with first and last names fixed to "Anna" and
        /// "Berg". Only the email and the internal flag vary between tests.
        /// </summary>
        private ObjVerEx NewUser(VaultApplication application, string login, string email, bool isInternal = false) =>
            CreateAs(application, login, Aliases.OTZalnomexUser, (Aliases.PDEmailAddress, MFDataType.MFDatatypeText, email),
                (Aliases.PDFirstName, MFDataType.MFDatatypeText, "Anna"), (Aliases.PDLastName, MFDataType.MFDatatypeText, "Berg"),
                (Aliases.PDInternalUserRule, MFDataType.MFDatatypeBoolean, isInternal));

        private Account AccountOf(VaultApplication application, ObjVerEx user) =>
            server.Accounts[IdOf(application, user)];

        /// <summary>
        /// Registers the login with the same name and password and checks in a change as that user.
        /// The change sets a single property, found by alias, so each call is its own check-in.
        /// </summary>
        private static ObjVerEx Change(VaultApplication application, string login, ObjVerEx user, string alias, MFDataType type, object value) =>
            application.CheckInChanges(application.PermanentVault.AddLoginAccount(login, login).UserID, user.ObjID,
                o => o.SetProperty(application.PermanentVault.PropertyDefOperations.GetPropertyDefIDByAlias(alias), type, value));

        [Fact]
        public void NewUserObjectBecomesAnAccount()
        {
            var application = Started(server, full: true);
            var account = AccountOf(application, NewUser(application, "admin", "new.user@example.com", isInternal: true));
            Assert.Equal("new.user@example.com", account.Email);
            Assert.Equal(("Anna", "Berg", true), (account.FirstName, account.LastName, account.Internal));
        }

        [Fact]
        public void UserWithoutEmailIsRefused()
        {
            var application = Started(server, full: true);
            // The count is taken before the attempt, so the later comparison shows the refused
            // creation added no account.
            int accounts = server.Accounts.Count;
            var refusal = Assert.Throws<Exception>(() => CreateAs(application, "admin", Aliases.OTZalnomexUser,
                (Aliases.PDFirstName, MFDataType.MFDatatypeText, "No"), (Aliases.PDLastName, MFDataType.MFDatatypeText, "Email")));
            // The exception message must match the resource text exactly.
            Assert.Equal(Resources.ErrorText_NoEmailFoundForUserCreation, refusal.Message);
            Assert.Equal(accounts, server.Accounts.Count);
            // The refusal must also leave no user object behind in the vault.
            Assert.Empty(application.GetUsersInVault(application.PermanentVault));
        }

        [Fact]
        public void ChangedNameAndLanguageReachTheAccount()
        {
            var application = Started(server, full: true);
            var vault = application.PermanentVault;
            // Seeds the stored language list and its value list items directly instead of running
            // startup tasks. The added Finnish item's ID is then used as the lookup value further
            // down.
            new StorageManager(vault).Languages = new List<LanguageDTO> { new LanguageDTO { Code = "en", Name = "English" }, new LanguageDTO { Code = "fi", Name = "Suomi" } };
            int languageList = vault.GetMetadataStructureItemIDByAlias(MFMetadataStructureItem.MFMetadataStructureItemValueList, Aliases.VLMFilesZalnomexLanguage);
            vault.ValueListItemOperations.AddValueListItem(languageList, new ValueListItem { Name = "English" });
            var finnish = vault.ValueListItemOperations.AddValueListItem(languageList, new ValueListItem { Name = "Suomi" });
            var user = NewUser(application, "admin", "changed.user@example.com");

            Change(application, "admin", user, Aliases.PDLastName, MFDataType.MFDatatypeText, "Lund");
            Change(application, "admin", user, Aliases.PDLookupLanguageInZalnomex, MFDataType.MFDatatypeLookup, finnish.ID);

            var account = AccountOf(application, user);
            // The first name is still "Anna" after both edits, so a change that carries one
            // property does not clear the account's other fields.
            Assert.Equal(("Anna", "Lund", "fi"), (account.FirstName, account.LastName, account.Locale));
        }

        [Fact]
        public void ChangeWithoutTheRightIsRefused()
        {
            // Turns the rights check on, so the identity of the changing login decides whether the
            // update is allowed.
            var application = Started(server, full: true, rightsCheck: true);
            var user = NewUser(application, "service@example.com", "kept.user@example.com");
            // Registers the member on the server so that the rights check can find this login's
            // account.
            server.AddAccount("member@example.com", "Max", "Member", true);

            var refusal = Assert.Throws<Exception>(() => Change(application, "member@example.com", user, Aliases.PDLastName, MFDataType.MFDatatypeText, "Lund"));
            // The expected message is the resource text with " (Administrator)" appended.
            Assert.Equal(Resources.ErrorText_NoRightsToModifyUserAccountData + " (Administrator)", refusal.Message);
            // The last name stays "Berg", so the refused change never reached the server account.
            Assert.Equal("Berg", AccountOf(application, user).LastName);
        }
    }
}

/*
 * Supplies the choices and the stored settings for one hub rule in the configuration editor. Three
 * option providers feed fixed role lists to option-typed fields: the creator role list here, and
 * the two parallel-role lists to fields declared elsewhere. The rule class is serialized through
 * its DataMember properties. HubRoles widens the chosen creator role into the full set of roles it
 * implies, and CopyExceptOptionalFilters clones a rule with its filters emptied.
 */
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFiles.VAF.Extensions.Configuration;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Zalnomex.VAF.Properties;
using MFilesAPI;
using static MFiles.VAF.Configuration.SecurityAttribute;

namespace Zalnomex.VAF.Configuration
{
    /// <summary>
    /// Lists the creator roles from widest to narrowest; the trailing number on each label is its
    /// position in the order yielded.
    /// </summary>
    public class HubCreatorRoleOptions : IStableValueOptionsProvider
    {
        public IEnumerable<ValueOption> GetOptions( IConfigurationRequestContext context )
        {
            yield return new ValueOption()
            {
                Label = "Hub Admin", // 0

                Value = UserOrGroupRole.HubAdmin,

                HelpText = Resources.HelpText_HubAdmin
            };

            // The only entry whose Value joins two flags, so picking it grants both roles at once.
            yield return new ValueOption()
            {
                Label = "User Manager and Hub Designer", // 1

                Value = ( UserOrGroupRole.HubDesigner | UserOrGroupRole.HubUserManager ),

                HelpText = Resources.HelpText_UserManagerAndHubDesigner
            };

            yield return new ValueOption()
            {
                Label = "User Manager", // 2

                Value = UserOrGroupRole.HubUserManager,

                HelpText = Resources.HelpText_UserManager
            };

            yield return new ValueOption()
            {
                Label = "Hub Designer", // 3

                Value = UserOrGroupRole.HubDesigner,

                HelpText = Resources.HelpText_HubDesigner
            };

            yield return new ValueOption()
            {
                Label = "Hub User", // 4

                Value = UserOrGroupRole.HubOrGroupUser,

                HelpText = Resources.HelpText_HubUser
            };

            yield return new ValueOption()
            {
                Label = "No Hub Access", // 5

                Value = UserOrGroupRole.NoHubAccess,

                HelpText = Resources.HelpText_NoHubAccess
            };
        }

    }

    /// <summary>
    /// Lists what can go alongside the user manager role: the designer role, or nothing more, which
    /// is expressed as NoHubAccess.
    /// </summary>
    public class UserManagerParallelRoleOptions : IStableValueOptionsProvider
    {
        public IEnumerable<ValueOption> GetOptions( IConfigurationRequestContext context )
        {
            yield return new ValueOption()
            {
                Label = "Hub Designer", // 0

                Value = UserOrGroupRole.HubDesigner,

                HelpText = Resources.HelpText_HubDesigner
            };

            yield return new ValueOption()
            {
                Label = "No Other Role", // 1

                Value = UserOrGroupRole.NoHubAccess,

                HelpText = Resources.HelpText_NoOtherRole
            };
        }
    }

    /// <summary>
    /// Mirrors UserManagerParallelRoleOptions with the two roles swapped.
    /// </summary>
    public class HubDesignerParallelRoleOptions : IStableValueOptionsProvider
    {
        public IEnumerable<ValueOption> GetOptions( IConfigurationRequestContext context )
        {
            yield return new ValueOption()
            {
                Label = "User Manager", // 0

                Value = UserOrGroupRole.HubUserManager,

                HelpText = Resources.HelpText_UserManager
            };

            yield return new ValueOption()
            {
                Label = "No Other Role", // 1

                Value = UserOrGroupRole.NoHubAccess,

                HelpText = Resources.HelpText_NoOtherRole
            };
        }
    }

    /// <summary>
    /// Only properties marked DataMember are stored, so HubRoles is recomputed on each read and
    /// never saved.
    /// </summary>
    [DataContract]
    public class CreateOrUpdateHubRule
    {

        [DataMember]
        [JsonConfEditor(

            Label = "Rule",

            HelpTextResourceId = @"HelpText_HubRuleName",

            IsRequired = false
        )]
        public string Name { get; set; }


        /// <summary>
        /// The type whose objects this rule treats as hubs; both the MFObjType attribute and the
        /// editor require it.
        /// </summary>
        [DataMember]
        [MFObjType(
            AllowEmpty = false,
            Required = true
        )]
        [JsonConfEditor(

            Label = "Object Type",

            HelpTextResourceId = @"HelpText_OTHub"
        )]
        public MFIdentifier OTHub { get; set; }

        [DataMember]
        [JsonConfEditor(

            Label = @"Additional Filters",

            HelpTextResourceId = @"HelpText_AdditionalFiltersHub"
        )]
        public SearchConditionsJA OptionalFilters { get; set; }



        /// <summary>
        /// Restricted to text properties, since it supplies a hub's name.
        /// </summary>
        [DataMember]
        [MFPropertyDef( Datatypes = new[] { MFDataType.MFDatatypeText } )]
        [JsonConfEditor(

            Label = @"Hub Name",

            HelpTextResourceId = @"HelpText_HubNameProperty"
        )]

        public MFIdentifier HubNameProperty { get; set; }


        /// <summary>
        /// May stay empty; when set it must be a lookup property, so that it can point at another
        /// hub object.
        /// </summary>
        [DataMember]
        [MFPropertyDef(

            AllowEmpty = true,
            Required = false,

            Datatypes = new[] { MFDataType.MFDatatypeLookup }
        )]
        [JsonConfEditor(

            Label = @"Parent Hub",

            HelpTextResourceId = @"HelpText_HubParentProperty"
        )]
        public MFIdentifier HubParentProperty { get; set; }

        [DataMember]
        [JsonConfEditor(

            Label = "Use Custom Rights for Hub Creators",

            DefaultValue = false,

            HelpTextResourceId = @"HelpText_GiveHubCreatorCustomRights"
        )]
        public bool GiveHubCreatorCustomRights { get; set; }

        /// <summary>
        /// The editor shows this field only while the sibling GiveHubCreatorCustomRights is true,
        /// and it offers the entries of HubCreatorRoleOptions.
        /// </summary>
        [DataMember]
        [JsonConfEditor(

            Label = "Hub Creator's Rights in Hub",

            TypeEditor = "options",

            HelpTextResourceId = @"HelpText_CreatorRole",

            ShowWhen = @".parent._children{.key == 'GiveHubCreatorCustomRights' && .value == true }",

            DefaultValue = UserOrGroupRole.NoHubAccess
        )]
        [ValueOptions( typeof( HubCreatorRoleOptions ) )]
        public UserOrGroupRole HubCreatorRole { get; set; }

        /// <summary>
        /// Expands HubCreatorRole so that every higher role also carries the roles below it. For
        /// example, the "User Manager and Hub Designer" value passes the designer and the user
        /// manager checks and yields HubOrGroupUser | HubDesigner | HubUserManager.
        /// </summary>
        public UserOrGroupRole HubRoles
        {
            get
            {
                // The result starts from NoHubAccess and only gains flags, so a creator role that
                // passes none of the checks below comes back as NoHubAccess.
                UserOrGroupRole rolesOptions = UserOrGroupRole.NoHubAccess;

                // HasFlag is true only when every bit of the tested value is set, so combined
                // values pass each check that matches one of their parts.
                if ( HubCreatorRole.HasFlag( UserOrGroupRole.HubOrGroupUser ) )
                {
                    rolesOptions |= UserOrGroupRole.HubOrGroupUser;
                }

                if ( HubCreatorRole.HasFlag( UserOrGroupRole.HubDesigner ) )
                {
                    rolesOptions |= UserOrGroupRole.HubOrGroupUser;
                    rolesOptions |= UserOrGroupRole.HubDesigner;
                }

                if ( HubCreatorRole.HasFlag( UserOrGroupRole.HubUserManager ) )
                {
                    rolesOptions |= UserOrGroupRole.HubOrGroupUser;
                    rolesOptions |= UserOrGroupRole.HubUserManager;
                }

                // The admin role also implies designer and user manager, so HubAdmin on its own
                // returns all four roles.
                if ( HubCreatorRole.HasFlag( UserOrGroupRole.HubAdmin ) )
                {
                    rolesOptions |= UserOrGroupRole.HubOrGroupUser;
                    rolesOptions |= UserOrGroupRole.HubAdmin;
                    rolesOptions |= UserOrGroupRole.HubDesigner;
                    rolesOptions |= UserOrGroupRole.HubUserManager;
                }

                return rolesOptions;
            }
        }

        /// <summary>
        /// Produces a rule with the same settings but a new, empty SearchConditionsJA, so the copy
        /// filters nothing beyond its object type. The other members are assigned as they are.
        /// </summary>
        public CreateOrUpdateHubRule CopyExceptOptionalFilters()
        {
            return new CreateOrUpdateHubRule
            {
                Name = Name,

                OTHub = OTHub,

                OptionalFilters = new SearchConditionsJA (),

                HubNameProperty = HubNameProperty,

                GiveHubCreatorCustomRights = GiveHubCreatorCustomRights,

                HubCreatorRole = HubCreatorRole,

                HubParentProperty = HubParentProperty
            };
        }
    }
}

/*
 * Holds the address of the Zalnomex API and the choice of sign-in method, with one settings
 * section for each method. The editor shows a section only when AuthenticationKind holds that
 * section's option value, so an administrator sees at most one of the integration-account and
 * federated-authentication sections. OldAppConfiguration.Upgrade builds this object when it
 * converts older settings.
 */
using Zalnomex.VAF.FederatedAuth.Configuration;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.JsonAdaptor;
using MFiles.VAF.Extensions.Configuration;
using System.Runtime.Serialization;
using static MFiles.VAF.Configuration.SecurityAttribute;

namespace Zalnomex.VAF.Configuration
{
    [DataContract]
    public class ConnectionConfiguration : VersionedConfigurationBase
    {
        /// <summary>
        /// Optional here, while the old connection type marked the URL as required; Upgrade copies
        /// the old value unchanged.
        /// </summary>
        [DataMember( Order = 1 )]
        [JsonConfEditor(

            Label = @"Zalnomex URL",

            HelpTextResourceId = @"HelpText_ZalnomexApiUrl",

            IsRequired = false,

            DefaultValue = ""
        )]
        public string ZalnomexApiUrl { get; set; } = "";

        /// <summary>
        /// The stored value is the option's string, "0" for Integration account or "1" for
        /// Application account. The ShowWhen expressions below compare against these exact strings,
        /// so renumbering an option hides its section.
        /// </summary>
        [DataMember( Order = 2 )]
        [JsonConfEditor(
            TypeEditor = "options",
            Label = @"Authentication kind",
            IsRequired = true,
            Options = @"{selectOptions:[{label:""Integration account"", value:""0""}, {label:""Application account"", value:""1""}]}",
            HelpTextResourceId = @"HelpText_AuthenticationKind"
        )]
        public string AuthenticationKind { get; set; }

        /// <summary>
        /// Hidden until the sibling AuthenticationKind equals "0". The condition looks one level up
        /// through .parent and matches that sibling by key.
        /// </summary>
        [DataMember(Order = 3)]
        [JsonConfEditor(
            Label = @"Settings",
            IsRequired = false,
            Hidden = true,
            ShowWhen = @".parent._children{.key == 'AuthenticationKind' && .value == ""0""}"
        )]
        public ZalnomexIntegrationAccountConfiguration ZalnomexIntegrationAccount { get; set; }


        /// <summary>
        /// Hidden until the sibling AuthenticationKind equals "1"; it uses the same lookup as the
        /// integration-account section above.
        /// </summary>
        [DataMember(Order = 4)]
        [JsonConfEditor(
            Label = @"Settings",
            IsRequired = false,
            Hidden = true,
            ShowWhen = @".parent._children{.key == 'AuthenticationKind' && .value == ""1""}"
        )]
        public ZalnomexFederatedAuthenticationConfiguration ZalnomexFederatedAuthentication { get; set; }

    }
}

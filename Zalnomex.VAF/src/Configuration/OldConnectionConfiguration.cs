/*
 * The earlier connection section, in which the API address, service account email and access token
 * sit side by side, with no choice of sign-in method. OldAppConfiguration.Upgrade moves the
 * address into ConnectionConfiguration and the email and token into a
 * ZalnomexIntegrationAccountConfiguration.
 */
using System.Runtime.Serialization;
using MFiles.VAF.Configuration;
using MFiles.VAF.Extensions.Configuration;
using static MFiles.VAF.Configuration.SecurityAttribute;

namespace Zalnomex.VAF.Configuration
{
    public class OldConnectionConfiguration : VersionedConfigurationBase
	{
        /// <summary>
        /// Marked as required here, while the current ConnectionConfiguration treats the URL as
        /// optional.
        /// </summary>
        [DataMember]
        [JsonConfEditor(

            Label = @"Zalnomex URL",

            HelpTextResourceId = @"HelpText_ZalnomexApiUrl",

            IsRequired = true,

            DefaultValue = ""
        )]
        public string ZalnomexApiUrl { get; set; } = "";


        /// <summary>
        /// Optional. Upgrade creates the integration account when either this value or the token
        /// below is not blank.
        /// </summary>
        [DataMember]
        [JsonConfEditor(
            Label = @"Email Address for Zalnomex API",

            HelpTextResourceId = @"HelpText_ZalnomexServiceAccountEmail",
            IsRequired = false,

            DefaultValue = ""
        )]
        public string ZalnomexServiceAccountEmail { get; set; } = "";


        /// <summary>
        /// Only administrators can view or change this value, and the editor treats it as a
        /// password. Upgrade copies it unchanged.
        /// </summary>
        [DataMember]
        [JsonConfEditor(

            Label = @"Access Token for Zalnomex API",

            HelpTextResourceId = @"HelpText_AccessToken",
            IsRequired = true,

            DefaultValue = ""
        )]
        [Security(ViewBy = SecurityAttribute.UserLevel.ADMINISTRATOR, ChangeBy = SecurityAttribute.UserLevel.ADMINISTRATOR, IsPassword = true)]
        public string ZalnomexAccessToken { get; set; } = "";
    }
}

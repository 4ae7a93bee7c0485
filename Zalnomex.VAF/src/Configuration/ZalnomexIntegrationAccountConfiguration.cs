/*
 * Holds the service account email and access token for the integration-account sign-in, which is
 * the section shown when AuthenticationKind is "0". OldAppConfiguration.Upgrade creates one only
 * when the old email or token is not blank.
 */
using MFiles.VAF.Configuration;
using MFiles.VAF.Extensions.Configuration;
using System.Runtime.Serialization;

namespace Zalnomex.VAF.Configuration
{
    [DataContract]
    public class ZalnomexIntegrationAccountConfiguration
    {
        /// <summary>
        /// Optional, and starts as an empty string; Upgrade copies the old value exactly as stored.
        /// </summary>
        [DataMember]
        [JsonConfEditor(

            Label = "Email Address for Zalnomex API",

            HelpTextResourceId = @"HelpText_ZalnomexServiceAccountEmail",

            IsRequired = false,

            DefaultValue = ""
        )]
        public string ZalnomexServiceAccountEmail { get; set; } = "";


        /// <summary>
        /// Unlike the old token field, this one is not required. Only administrators can view or
        /// change it, and the editor masks it as a password.
        /// </summary>
        [DataMember]
        [JsonConfEditor(

            Label = "Access Token for Zalnomex API",

            HelpTextResourceId = @"HelpText_AccessToken",
            IsRequired = false,

            DefaultValue = ""
        )]
        [Security(ViewBy = SecurityAttribute.UserLevel.ADMINISTRATOR, ChangeBy = SecurityAttribute.UserLevel.ADMINISTRATOR, IsPassword = true)]
        public string ZalnomexAccessToken { get; set; } = "";
    }
}

/*
 * Data contracts for the federated authentication settings, edited through the VAF JSON
 * configuration editor: an outer object holds an identity provider block, a configuration name and
 * a company ID. Each string member starts as an empty string, so an unset value reads as empty
 * rather than null. The nested IdentityProviderSettings property has no initializer and stays null
 * until it is set.
 */
using MFiles.VAF.Configuration;
using System.Runtime.Serialization;

namespace Zalnomex.VAF.FederatedAuth.Configuration
{
    /// <summary>
    /// Only members marked [DataMember] are read and written by DataContract serialization; an
    /// unmarked property would be skipped.
    /// </summary>
    [DataContract]
    public class IdentityProviderSettings
    {
        [DataMember]
        [JsonConfEditor(Label = "OpenID Provider metadata URI", IsRequired = false, DefaultValue = "", HelpTextResourceId = "HelpText_IdentityProviderMetadata")]
        public string IdentityProviderMetadata { get; set; } = "";
        [DataMember]
        [JsonConfEditor(Label = "Application ID URI", IsRequired = false, DefaultValue = "", HelpTextResourceId = "HelpText_ApplicationIdUri")]
        public string ApplicationIdUri { get; set; } = "";
        [DataMember]
        [JsonConfEditor(Label = "Client ID", IsRequired = false, DefaultValue = "", HelpTextResourceId = "HelpText_ClientId")]
        public string ClientId { get; set; } = "";
        /// <summary>
        /// Marked as a password, and only vault administrators may view or change it in the
        /// configuration editor.
        /// </summary>
        [DataMember]
        [JsonConfEditor(Label = "Client secret", IsRequired = false, DefaultValue = "", HelpTextResourceId = "HelpText_ClientSecret")]
        [Security(IsPassword = true, ViewBy = SecurityAttribute.UserLevel.VaultAdmin, ChangeBy = SecurityAttribute.UserLevel.VaultAdmin)]
        public string ClientSecret { get; set; } = "";
    }

    [DataContract]
    public class ZalnomexFederatedAuthenticationConfiguration
    {
        [DataMember]
        [JsonConfEditor(Label = "Identity provider settings", IsRequired = false, HelpTextResourceId = "HelpText_IdentityProviderConfiguration")]
        public IdentityProviderSettings IdentityProviderSettings { get; set; }
        [DataMember]
        [JsonConfEditor(Label = "Zalnomex configuration name", IsRequired = false, DefaultValue = "", HelpTextResourceId = "HelpText_ZalnomexConfigurationName")]
        public string ZalnomexConfigurationName { get; set; } = "";
        [DataMember]
        [JsonConfEditor(Label = "Company ID", IsRequired = false, DefaultValue = "", HelpTextResourceId = "HelpText_CompanyId")]
        public string CompanyId { get; set; } = "";
    }
}

/*
 * Holds settings for federated sign-in: ApiRequest sends the configuration name and company id as
 * extra headers next to the bearer token, while identity provider settings sit in a nested object.
 */
namespace Zalnomex.API.Client
{
    public class IdentityProvideSettings
    {
        public string IdentityProviderMetadata { get; set; }
        public string ApplicationIdUri { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
    }

    public class FederatedAuthConfiguration
    {
        public string ZalnomexConfigurationName { get; set; }
        public string CompanyId { get; set; }
        public IdentityProvideSettings IdentityProviderSettings { get; set; }

    }

}

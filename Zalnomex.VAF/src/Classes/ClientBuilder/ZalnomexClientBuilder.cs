/*
 * Builds a ZalnomexClient whose authentication matches the authentication kind in the connection
 * configuration. The vault, configuration and logger are kept from construction and read on every
 * GetZalnomexClient call. Integration account mode gives the client only the API URL and an access
 * token. Application account mode also passes the vault, the logger, a type name and the federated
 * identity provider settings. Any other kind throws.
 */
using Zalnomex.API.Client;

using System;

namespace Zalnomex.VAF.Classes.ClientBuilder
{
    /// <summary>
    /// This client builder provides ZalnomexClients based on the server configuration's authentication kind.
    /// </summary>
    public class ZalnomexClientBuilder
    {
        /// <summary>
        /// Only the application account path reads the vault and the logger; the integration
        /// account path ignores them.
        /// </summary>
        private readonly MFilesAPI.Vault PermanentVault;
        private readonly VAF.Configuration.ConnectionConfiguration ConnectionConfiguration;
        private readonly MFiles.VAF.Configuration.Logging.ILogger Logger;

        public ZalnomexClientBuilder(MFilesAPI.Vault permanentVault, VAF.Configuration.ConnectionConfiguration connectionConfiguration, MFiles.VAF.Configuration.Logging.ILogger logger)
        {
            PermanentVault = permanentVault;
            ConnectionConfiguration = connectionConfiguration;
            Logger = logger;
        }

        /// <summary>
        /// Gets a Zalnomex Client
        /// </summary>
        /// <param name="getBaseUrl">if should pre-load the base URL to skip a call to the API to retrieve it</param>
        /// <returns>Zalnomex Client</returns>
        public ZalnomexClient GetZalnomexClient(bool getBaseUrl = true)
        {
            // The kinds are the string constants "0" and "1", so the configured value must match
            // one exactly; for example "2" or null falls through to default.
            switch (ConnectionConfiguration.AuthenticationKind)
            {
                case VAF.Configuration.AuthenticationKind.IntegrationAccount:

                    // getBaseUrl is forwarded unchanged in both paths.
                    return new ZalnomexClient(ConnectionConfiguration.ZalnomexApiUrl,
                                              ConnectionConfiguration.ZalnomexIntegrationAccount.ZalnomexAccessToken,
                                              getBaseUrl);

                case VAF.Configuration.AuthenticationKind.ApplicationAccount:

                    // The full type name of VaultApplication is passed along with the vault and
                    // logger; the integration account constructor takes neither.
                    return new ZalnomexClient(PermanentVault,
                                              typeof(VaultApplication).FullName,
                                              Logger,
                                              ConnectionConfiguration.ZalnomexApiUrl,
                                              ConnectionConfiguration.ZalnomexFederatedAuthentication.CompanyId,
                                              ConnectionConfiguration.ZalnomexFederatedAuthentication.IdentityProviderSettings.ApplicationIdUri,
                                              ConnectionConfiguration.ZalnomexFederatedAuthentication.IdentityProviderSettings.ClientId,
                                              ConnectionConfiguration.ZalnomexFederatedAuthentication.IdentityProviderSettings.ClientSecret,
                                              ConnectionConfiguration.ZalnomexFederatedAuthentication.IdentityProviderSettings.IdentityProviderMetadata,
                                              ConnectionConfiguration.ZalnomexFederatedAuthentication.ZalnomexConfigurationName,
                                              getBaseUrl);
                default:
                    // The message does not include the kind that failed, so callers see only this
                    // text.
                    throw new Exception("Unsupported authentication kind");
            }
        }
    }
}

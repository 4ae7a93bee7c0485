using System;
using Zalnomex.VAF.Classes.ClientBuilder;

namespace Zalnomex.VAF
{
    /// <summary>
    /// The entry points that the server calls: the start and the reload of the configuration.
    /// </summary>
    public partial class VaultApplication
    {
        protected override void StartApplication()
        {
            BuildZalnomexClient();
        }

        protected override void OnConfigurationUpdated()
        {
            BuildZalnomexClient();
        }

        /// <summary>
        /// Builds the client from the connection settings while the application is enabled; a
        /// failure is logged and leaves no client.
        /// </summary>
        private void BuildZalnomexClient()
        {
            zalnomexClient = null;
            if (Configuration?.EnableVAF != true || Configuration.ZalnomexConnectionSettings == null)
            {
                return;
            }
            try
            {
                zalnomexClient = new ZalnomexClientBuilder(PermanentVault, Configuration.ZalnomexConnectionSettings, Logger).GetZalnomexClient();
                Logger.Info($"Connected to Zalnomex at {Configuration.ZalnomexConnectionSettings.ZalnomexApiUrl}.");
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to connect to Zalnomex at {Configuration.ZalnomexConnectionSettings.ZalnomexApiUrl}: {ex.Message}");
            }
        }
    }
}

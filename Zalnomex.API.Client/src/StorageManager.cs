/*
 * Reads and writes the identity provider access token as a shared setting kept in the given vault
 * under the vault application name. Each get and set goes straight to SharedSettingsHelper, so
 * this class caches nothing.
 */
using MFiles.VAF;
using MFiles.VAF.MultiserverMode;


namespace Zalnomex.API.Client
{
    public class StorageManager
    {
        readonly MFilesAPI.Vault PermanentVault;

        readonly string VaultAppName;

        public StorageManager(MFilesAPI.Vault vault, string vaultAppName)
        {
            PermanentVault = vault;
            VaultAppName = vaultAppName;
        }

        public string IdentityProviderAccessToken
        {
            get
            {
                return SharedSettingsHelper.Get<string>(PermanentVault, VaultAppName, "IdentityProviderAccessToken");
            }
            set
            {
                SharedSettingsHelper.Set(PermanentVault, VaultAppName, "IdentityProviderAccessToken", value);
            }
        }
    }
}

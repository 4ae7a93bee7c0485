// Stand-in for the M-Files vault application framework (MFiles.VAF): shared settings kept in the vault's named value storage. Not the product.
using MFilesAPI;
using Newtonsoft.Json;

namespace MFiles.VAF.MultiserverMode
{
    public static class SharedSettingsHelper
    {
        /// <summary>The stored value, or the type's default when nothing is stored under the key.</summary>
        public static T Get<T>(Vault vault, string ns, string key)
        {
            lock (vault.SharedValues)
            {
                return vault.SharedValues.TryGetValue(ns + "/" + key, out var json) ? JsonConvert.DeserializeObject<T>(json) : default(T);
            }
        }

        public static void Set<T>(Vault vault, string ns, string key, T value)
        {
            lock (vault.SharedValues)
            {
                vault.SharedValues[ns + "/" + key] = JsonConvert.SerializeObject(value);
            }
        }
    }
}

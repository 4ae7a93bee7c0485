using System.Threading;
using MFilesAPI;

namespace Zalnomex.VAF.Classes.ConfigurationBuilder
{
    /// <summary>
    /// Helpers that wait for vault metadata to become available.
    /// </summary>
    public class Helpers
    {
        /// <summary>
        /// Poll metadata structure element by alias to wait until the vault has loaded all configurations to return an ID.
        /// </summary>
        /// <param name="vault">Current vault connection.</param>
        /// <param name="elementType">Element type, see MFMetadataStructureItem MFilesAPI ENUM for options.</param>
        /// <param name="alias">Element alias.</param>
        /// <param name="waitTime">Time to wait (in seconds) before next poll per 'retries' times.</param>
        /// <param name="retries">Amount of retries before deciding the vault cannot load the configurations.</param>
        /// <returns>-1 if element could not be found, else element id.</returns>
        public static int PollMetadataStructureElementByAlias(Vault vault, MFMetadataStructureItem elementType, string alias, int waitTime = 4, int retries = 4)
        {
            // With the defaults, that is up to 4 attempts 4 seconds apart, about 16 seconds of
            // blocking, and it also sleeps after the last failed attempt.
            for (int i = 0; i < retries; i++)
            {
                var id = vault.GetMetadataStructureItemIDByAlias(elementType, alias, true);
                if (id == -1)
                    Thread.Sleep(waitTime * 1000);
                else
                    return id;
            }

            return -1;
        }

    }
}

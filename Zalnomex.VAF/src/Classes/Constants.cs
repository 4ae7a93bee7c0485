/*
 * Holds one integer constant for other code to read.
 */
namespace Zalnomex.VAF.Classes
{
    public static class Constants
    {
        /// <summary>
        /// Being const, its value 60 is compiled into each caller.
        /// </summary>
        public const int HubCreationTimeout = 60;
    }
}

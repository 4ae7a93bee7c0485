using MFiles.VAF.Configuration;

namespace Zalnomex.VAF.Configuration
{
    #region .: static class AuthenticationKind :.

    /// <summary>
    /// Possible authentication kinds that can be used when connecting to Zalnomex from M-Files.
    /// </summary>
    public static class AuthenticationKind
    {
        /// <summary>
        /// Integration account authentication
        /// </summary>
        public const string IntegrationAccount = "0";

        /// <summary>
        /// Application account authentication
        /// </summary>
        public const string ApplicationAccount = "1";
    }

    #endregion
}

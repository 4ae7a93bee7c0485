using System.Runtime.Serialization;

namespace Zalnomex.VAF.Classes.Configuration
{
    /// <summary>
    /// M-Files user group aliases
    /// </summary>
    [DataContract]
    public class MFilesUserGroupsConfiguration
    {
    }
}

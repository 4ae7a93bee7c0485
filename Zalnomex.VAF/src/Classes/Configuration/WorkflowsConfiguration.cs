using System.Runtime.Serialization;

namespace Zalnomex.VAF.Classes.Configuration
{
    /// <summary>
    /// M-Files workflow aliases
    /// </summary>
    [DataContract]
    public class WorkflowsConfiguration
    {
    }
}

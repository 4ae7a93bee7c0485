using System.Runtime.Serialization;

namespace Zalnomex.VAF.Classes.Configuration
{
    /// <summary>
    /// M-Files workflow state aliases
    /// </summary>
    [DataContract]
    public class WorkflowStatesConfiguration
    {
    }
}

using System.Runtime.Serialization;

namespace Zalnomex.VAF.Classes.Configuration
{
    /// <summary>
    /// Configurations related to the vault structure
    /// </summary>
    [DataContract]
    public class StructureConfiguration
    {
        /// <summary>
        /// Defines the aliases for object types
        /// </summary>
        [DataMember]
        public ObjectTypesConfiguration ObjectTypes { get; set; } = new ObjectTypesConfiguration();

        /// <summary>
        /// Defines aliases for classes
        /// </summary>
        [DataMember]
        public ClassesConfiguration Classes { get; set; } = new ClassesConfiguration();

        /// <summary>
        /// Defines the aliases for property definitions
        /// </summary>
        [DataMember]
        public PropertiesConfiguration Properties { get; set; } = new PropertiesConfiguration();

        /// <summary>
        /// Defines the aliases for value lists
        /// </summary>
        [DataMember]
        public ValuelistsConfiguration Valuelists { get; set; } = new ValuelistsConfiguration();

        /// <summary>
        /// Defines the aliases for value list items
        /// </summary>
        [DataMember]
        public ValuelistItemsConfiguration ValueslistItems { get; set; } = new ValuelistItemsConfiguration();

        /// <summary>
        /// Defines the aliases for workflows
        /// </summary>
        [DataMember]
        public WorkflowsConfiguration Workflows { get; set; } = new WorkflowsConfiguration();

        /// <summary>
        /// Defines the aliases for workflow states
        /// </summary>
        [DataMember]
        public WorkflowStatesConfiguration States { get; set; } = new WorkflowStatesConfiguration();

        /// <summary>
        /// Defines the aliases for user groups
        /// </summary>
        [DataMember]
        public MFilesUserGroupsConfiguration UserGroups { get; set; } = new MFilesUserGroupsConfiguration();


    }
}

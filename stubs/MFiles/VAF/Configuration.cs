// Stand-in for the M-Files vault application framework (MFiles.VAF.Configuration and MFiles.VAF.Extensions):
// configuration identifiers, attributes as plain data, JSON-adaptor search conditions and schedules. Not the product.
using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace MFiles.VAF.Configuration
{
    /// <summary>
    /// Names a structure item by alias, GUID or id; <see cref="Resolve"/> finds its id in a vault.
    /// </summary>
    [DataContract]
    [JsonConverter(typeof(MFIdentifierConverter))]
    public class MFIdentifier
    {
        [DataMember]
        public string Alias { get; set; }
        public int ID { get; private set; } = -1;
        public bool IsResolved => ID != -1;

        public MFIdentifier() { }
        /// <summary>A number is an id at once; an alias or GUID waits for <see cref="Resolve"/>.</summary>
        public MFIdentifier(string aliasOrGuidOrId)
        {
            Alias = aliasOrGuidOrId;
            if (int.TryParse(aliasOrGuidOrId, out int id)) ID = id;
        }
        public MFIdentifier(int id) { Alias = id.ToString(); ID = id; }

        public static implicit operator int(MFIdentifier identifier) => identifier?.ID ?? -1;
        public static implicit operator MFIdentifier(string alias) => new MFIdentifier(alias);
        public static implicit operator MFIdentifier(int id) => new MFIdentifier(id);

        /// <summary>
        /// Looks the identifier up as an item of the given kind: an id, a value list item GUID, or an alias.
        /// </summary>
        public MFIdentifier Resolve(Vault vault, MFMetadataStructureItem kind, int valueList = -1)
        {
            ID = -1;
            if (string.IsNullOrWhiteSpace(Alias)) return this;
            // A GUID is looked up only among value list items here, whatever the kind, unlike the
            // framework, which resolves the GUID of any structure item.
            if (int.TryParse(Alias, out int id))
                ID = id;
            else if (Guid.TryParse(Alias, out Guid guid))
                ID = vault.Items.Where(i => !i.Deleted && Guid.Parse(i.ItemGUID) == guid && (valueList == -1 || i.ValueListID == valueList)).Select(i => i.ID).DefaultIfEmpty(-1).First();
            else
                ID = vault.GetMetadataStructureItemIDByAlias(kind, Alias);
            return this;
        }

        public override string ToString() => Alias;
    }

    internal class MFIdentifierConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(MFIdentifier);
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) =>
            reader.TokenType == JsonToken.Null ? null : new MFIdentifier(Convert.ToString(reader.Value));
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue(((MFIdentifier)value).Alias);
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public class JsonConfEditorAttribute : Attribute
    {
        public string Label { get; set; }
        public string HelpText { get; set; }
        public string HelpTextResourceId { get; set; }
        public string LabelResourceId { get; set; }
        public bool IsRequired { get; set; }
        public object DefaultValue { get; set; }
        public bool Hidden { get; set; }
        public string ShowWhen { get; set; }
        public string HideWhen { get; set; }
        public string TypeEditor { get; set; }
        public string Options { get; set; }
        public string ChildName { get; set; }
        public string NameMember { get; set; }
        public bool IsPassword { get; set; }
        public bool ReadOnly { get; set; }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public class SecurityAttribute : Attribute
    {
        public enum UserLevel { ADMINISTRATOR, VaultAdmin, SystemAdmin }
        public UserLevel ChangeBy { get; set; }
        public UserLevel ViewBy { get; set; }
        public bool IsPassword { get; set; }
    }

    /// <summary>Base of the attributes that say what a configured identifier refers to.</summary>
    public abstract class MFIdentifierAttribute : Attribute
    {
        public bool Required { get; set; }
        public bool AllowEmpty { get; set; }
        public string RefMember { get; set; }
        public bool Validate { get; set; } = true;
        public abstract MFMetadataStructureItem Kind { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class MFPropertyDefAttribute : MFIdentifierAttribute
    {
        public MFDataType[] Datatypes { get; set; }
        public override MFMetadataStructureItem Kind => MFMetadataStructureItem.MFMetadataStructureItemPropertyDef;
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class MFObjTypeAttribute : MFIdentifierAttribute
    {
        public override MFMetadataStructureItem Kind => MFMetadataStructureItem.MFMetadataStructureItemObjectType;
    }

    [AttributeUsage(AttributeTargets.All)]
    public class MFValueListAttribute : MFIdentifierAttribute
    {
        public override MFMetadataStructureItem Kind => MFMetadataStructureItem.MFMetadataStructureItemValueList;
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class MFClassAttribute : MFIdentifierAttribute
    {
        public override MFMetadataStructureItem Kind => MFMetadataStructureItem.MFMetadataStructureItemClass;
    }

    /// <summary>A value list item; RefMember names the sibling member that holds its value list.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class MFValueListItemAttribute : MFIdentifierAttribute
    {
        public string ValueList { get; set; }
        public override MFMetadataStructureItem Kind => MFMetadataStructureItem.MFMetadataStructureItemValueListItem;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class UsesResourcesAttribute : Attribute
    {
        public Type ResourceType { get; }
        public UsesResourcesAttribute(Type resourceType) { ResourceType = resourceType; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class ValueOptionsAttribute : Attribute
    {
        public Type ProviderType { get; }
        public ValueOptionsAttribute(Type providerType) { ProviderType = providerType; }
    }

    public class ValueOption
    {
        public object Value { get; set; }
        public string Label { get; set; }
        public string HelpText { get; set; }
    }

    public interface IConfigurationRequestContext { }

    public interface IStableValueOptionsProvider
    {
        IEnumerable<ValueOption> GetOptions(IConfigurationRequestContext context);
    }

    /// <summary>The version of a configuration class and the class its stored JSON had before.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigurationVersionAttribute : Attribute
    {
        public string Version { get; }
        public Type PreviousVersionType { get; set; }
        public ConfigurationVersionAttribute(string version) { Version = version; }
    }

    /// <summary>Marks the static method that turns the previous version's configuration into this one.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ConfigurationUpgradeMethodAttribute : Attribute { }
}

namespace MFiles.VAF.Configuration.Validation
{
    /// <summary>A requirement that holds only when a condition on the configuration does.</summary>
    public interface IConditionalRequirement
    {
        string Description { get; }
        string JsPath { get; }
        bool IsRequired(object value);
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class RequireWhenAttribute : Attribute
    {
        public bool Required { get; }
        public Type RequirementType { get; }
        public RequireWhenAttribute(bool required, Type requirementType) { Required = required; RequirementType = requirementType; }
    }
}

namespace MFiles.VAF.Configuration.Logging
{
    public enum LogLevel { Trace, Debug, Info, Warn, Error, Fatal }
}

namespace MFiles.VAF.Configuration.Logging.NLog.Configuration
{
    [DataContract]
    public class NLogLoggingConfiguration
    {
        [DataContract]
        public class AdvancedConfiguration { }

        [DataContract]
        public class TargetConfiguration
        {
            [DataMember]
            public bool Enabled { get; set; }
        }

        [DataMember]
        public bool Enabled { get; set; }
        [DataMember]
        public TargetConfiguration DefaultTargetConfiguration { get; set; } = new TargetConfiguration();
        [DataMember]
        public AdvancedConfiguration Advanced { get; set; }
    }
}

namespace MFiles.VAF.Configuration.JsonAdaptor
{
    [DataContract]
    public class TypedValueJA
    {
        [DataMember]
        public MFDataType DataType { get; set; }
        [DataMember]
        public object Value { get; set; }
        public TypedValueJA() { }
        public TypedValueJA(TypedValue typedValue) { DataType = typedValue.DataType; Value = typedValue.Value; }
    }

    [DataContract]
    public class ExpressionJA
    {
        [DataMember]
        public MFIdentifier PropertyDef { get; set; }
        public ExpressionJA() { }
        public ExpressionJA(Expression expression) { PropertyDef = new MFIdentifier(expression.DataPropertyValuePropertyDef); }
    }

    [DataContract]
    public class SearchConditionJA
    {
        [DataMember]
        public MFConditionType ConditionType { get; set; }
        [DataMember]
        public ExpressionJA Expression { get; set; }
        [DataMember]
        public TypedValueJA TypedValue { get; set; }
    }
}


namespace MFiles.VAF.Extensions.Configuration
{
    [DataContract]
    public class NLogLoggingConfiguration : MFiles.VAF.Configuration.Logging.NLog.Configuration.NLogLoggingConfiguration { }

    [DataContract]
    public abstract class VersionedConfigurationBase
    {
        /// <summary>A new configuration is of the version that its type's attribute names.</summary>
        [DataMember]
        public string Version { get; set; }

        protected VersionedConfigurationBase()
        {
            Version = System.Reflection.CustomAttributeExtensions.GetCustomAttribute<MFiles.VAF.Configuration.ConfigurationVersionAttribute>(GetType())?.Version;
        }
    }

    [DataContract]
    public abstract class ConfigurationBase : VersionedConfigurationBase
    {
        [DataMember]
        public NLogLoggingConfiguration Logging { get; set; } = new NLogLoggingConfiguration();
    }
}

namespace MFiles.VAF.Extensions.ScheduledExecution
{
    [DataContract]
    public class Trigger
    {
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public List<string> TriggerTimes { get; set; } = new List<string>();
    }

    [DataContract]
    public class Schedule
    {
        [DataMember]
        public bool Enabled { get; set; }
        [DataMember]
        public bool RunOnVaultStartup { get; set; }
        [DataMember]
        public List<Trigger> Triggers { get; set; } = new List<Trigger>();
    }
}

namespace MFiles.VAF.Extensions
{
    /// <summary>Names the task queue and type that a schedule queues when it runs.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class RecurringOperationConfigurationAttribute : Attribute
    {
        public string QueueId { get; }
        public string TaskType { get; }
        public string Label { get; set; }
        public string HelpTextResourceId { get; set; }
        public RecurringOperationConfigurationAttribute(string queueId, string taskType) { QueueId = queueId; TaskType = taskType; }
    }
}

namespace MFiles.VAF.Configuration.JsonAdaptor
{
    /// <summary>Conditions that all must hold for an object.</summary>
    [DataContract]
    public partial class SearchConditionsJA : List<SearchConditionJA> { }
}

// Stand-in for the M-Files vault application framework (MFiles.VAF, MFiles.VAF.AppTasks, MFiles.VAF.Extensions):
// the application base with its configuration kept as JSON in the vault, task queues and admin commands. Not the product.
using MFiles.VAF.AppTasks;
using MFiles.VAF.Common;
using MFiles.VAF.Configuration;
using MFiles.VAF.Configuration.Logging;
using MFiles.VAF.MultiserverMode;
using MFilesAPI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace MFilesAPI
{
    [DataContract]
    public class ObjID
    {
        [DataMember]
        public int Type { get; set; }
        [DataMember]
        public int ID { get; set; }
        public void SetIDs(int objType, int id) { Type = objType; ID = id; }
        public override string ToString() => $"{Type}-{ID}";
    }
}

namespace MFiles.VAF.AppTasks
{
    [DataContract]
    public class TaskDirective
    {
        [DataMember]
        public string DisplayName { get; set; }
    }

    /// <summary>Handed to a task processor: the directive and the vault.</summary>
    public class TaskProcessorJob<TDirective> where TDirective : TaskDirective
    {
        public TDirective Directive { get; set; }
        public Vault Vault { get; set; }
    }

    /// <summary>Marks a method that processes the tasks of a queue and type.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class TaskProcessorAttribute : Attribute
    {
        public string QueueId { get; }
        public string TaskType { get; }
        public TaskProcessorAttribute(string queueId, string taskType) { QueueId = queueId; TaskType = taskType; }
    }

    /// <summary>Queued tasks, each a directive serialized by its data contract.</summary>
    public class TaskManager
    {
        internal readonly List<(string QueueId, string TaskType, Type DirectiveType, string Json)> Pending = new List<(string, string, Type, string)>();

        public void AddTask(Vault vault, string queueId, string taskType, TaskDirective directive = null)
        {
            directive = directive ?? new TaskDirective();
            var serializer = new DataContractSerializer(directive.GetType());
            using (var writer = new System.IO.StringWriter())
            using (var xml = System.Xml.XmlWriter.Create(writer))
            {
                serializer.WriteObject(xml, directive);
                xml.Flush();
                lock (Pending) Pending.Add((queueId, taskType, directive.GetType(), writer.ToString()));
            }
        }

        internal TaskDirective Read((string QueueId, string TaskType, Type DirectiveType, string Json) task)
        {
            using (var reader = System.Xml.XmlReader.Create(new System.IO.StringReader(task.Json)))
                return (TaskDirective)new DataContractSerializer(task.DirectiveType).ReadObject(reader);
        }
    }
}

namespace MFiles.VAF.Extensions
{
    [DataContract]
    public class ObjIDTaskDirective : TaskDirective
    {
        [DataMember]
        public int ObjectTypeID { get; set; }
        [DataMember]
        public int ObjectID { get; set; }

        public ObjIDTaskDirective() { }
        public ObjIDTaskDirective(ObjID objID, string displayName = null)
        {
            ObjectTypeID = objID.Type;
            ObjectID = objID.ID;
            DisplayName = displayName;
        }

        public ObjID ObjID
        {
            get
            {
                var id = new ObjID();
                id.SetIDs(ObjectTypeID, ObjectID);
                return id;
            }
        }
    }

    /// <summary>An administrator's command: an id, a text to show and what it does.</summary>
    public class CustomDomainCommand
    {
        public string ID { get; set; }
        public string DisplayName { get; set; }
        public Action<Vault> Execute { get; set; }
    }

    /// <summary>
    /// The base of a vault application: its configuration (JSON in the vault's named values, upgraded from the previous
    /// version when needed), logger, task manager and the dispatch that the host drives.
    /// </summary>
    public abstract class ConfigurableVaultApplicationBase<TConfiguration> where TConfiguration : class, new()
    {
        public Vault PermanentVault { get; private set; }
        public TConfiguration Configuration { get; private set; }
        public ILogger Logger { get; protected set; } = new ConsoleLogger();
        public TaskManager TaskManager { get; } = new TaskManager();

        private const string ConfigurationKey = "configuration";
        private string Namespace => GetType().FullName;

        /// <summary>Installs the application into a vault and starts it, as the server does.</summary>
        public void Install(Vault vault)
        {
            PermanentVault = vault;
            vault.Application = this;
            LoadConfiguration();
            StartApplication();
            QueueStartupSchedules();
        }

        protected virtual void StartApplication() { }

        public virtual IEnumerable<CustomDomainCommand> GetCommands(IConfigurationRequestContext context) => Enumerable.Empty<CustomDomainCommand>();

        /// <summary>Saves a configuration as an administrator does, and loads it again.</summary>
        public void SaveConfiguration(string json)
        {
            SharedSettingsHelper.Set(PermanentVault, Namespace, ConfigurationKey, json);
            LoadConfiguration();
            OnConfigurationUpdated();
        }

        protected virtual void OnConfigurationUpdated() { }

        public string ConfigurationJson => JsonConvert.SerializeObject(Configuration, Formatting.Indented);

        private void LoadConfiguration()
        {
            var json = SharedSettingsHelper.Get<string>(PermanentVault, Namespace, ConfigurationKey);
            Configuration = string.IsNullOrWhiteSpace(json) ? new TConfiguration() : ReadConfiguration(json, typeof(TConfiguration)) as TConfiguration;
            ResolveIdentifiers(Configuration);
        }

        /// <summary>
        /// Reads stored JSON as the given type; when the type names a previous version and the JSON is not of this
        /// version, it is read as the previous type and passed through that type's upgrade method.
        /// </summary>
        internal static object ReadConfiguration(string json, Type type)
        {
            var version = type.GetCustomAttribute<ConfigurationVersionAttribute>();
            var stored = (string)JObject.Parse(json)["Version"];
            if (version?.PreviousVersionType == null || stored == version.Version)
            {
                var configuration = JsonConvert.DeserializeObject(json, type);
                if (version != null) type.GetProperty("Version")?.SetValue(configuration, version.Version);
                return configuration;
            }
            var previous = ReadConfiguration(json, version.PreviousVersionType);
            var upgrade = version.PreviousVersionType.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Single(m => m.GetCustomAttribute<ConfigurationUpgradeMethodAttribute>() != null && m.ReturnType == type);
            var upgraded = upgrade.Invoke(null, new[] { previous });
            type.GetProperty("Version")?.SetValue(upgraded, version.Version);
            return upgraded;
        }

        /// <summary>Resolves every MFIdentifier in the configuration against the vault, as its attribute says.</summary>
        public void ResolveIdentifiers(object node) => ResolveIdentifiers(node, new HashSet<object>());

        private void ResolveIdentifiers(object node, HashSet<object> seen)
        {
            if (node == null || node is string || node.GetType().IsPrimitive || node.GetType().IsEnum || !seen.Add(node)) return;
            if (node is System.Collections.IEnumerable items)
            {
                foreach (var item in items) ResolveIdentifiers(item, seen);
                return;
            }
            foreach (var property in node.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0 && p.CanRead))
            {
                var value = property.GetValue(node);
                if (value is MFIdentifier identifier)
                {
                    var attribute = property.GetCustomAttribute<MFIdentifierAttribute>();
                    int valueList = -1;
                    if (attribute is MFValueListItemAttribute itemAttribute && itemAttribute.RefMember != null)
                        valueList = (node.GetType().GetProperty(itemAttribute.RefMember)?.GetValue(node) as MFIdentifier)?.Resolve(PermanentVault, MFMetadataStructureItem.MFMetadataStructureItemValueList) ?? -1;
                    identifier.Resolve(PermanentVault, attribute?.Kind ?? MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, valueList);
                }
                else
                    ResolveIdentifiers(value, seen);
            }
        }

        /// <summary>Queues the task of each schedule that runs on vault start-up.</summary>
        private void QueueStartupSchedules()
        {
            foreach (var (schedule, attribute) in Schedules())
                if (schedule.Enabled && schedule.RunOnVaultStartup)
                    TaskManager.AddTask(PermanentVault, attribute.QueueId, attribute.TaskType);
        }

        /// <summary>Queues the task of the schedule marked with this task type, as the schedule's trigger does.</summary>
        public void RunSchedule(string taskType)
        {
            var (schedule, attribute) = Schedules().First(s => s.Attribute.TaskType == taskType);
            TaskManager.AddTask(PermanentVault, attribute.QueueId, attribute.TaskType);
        }

        private IEnumerable<(ScheduledExecution.Schedule Schedule, RecurringOperationConfigurationAttribute Attribute)> Schedules()
        {
            var found = new List<(ScheduledExecution.Schedule, RecurringOperationConfigurationAttribute)>();
            void Walk(object node, int depth)
            {
                if (node == null || depth > 4 || node.GetType().Namespace?.StartsWith("System") == true) return;
                foreach (var property in node.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0))
                {
                    var attribute = property.GetCustomAttribute<RecurringOperationConfigurationAttribute>();
                    if (attribute != null && property.GetValue(node) is ScheduledExecution.Schedule schedule)
                        found.Add((schedule, attribute));
                    else if (!property.PropertyType.IsValueType && property.PropertyType != typeof(string))
                        Walk(property.GetValue(node), depth + 1);
                }
            }
            Walk(Configuration, 0);
            return found;
        }

        /// <summary>
        /// A person creates an object: its first version is stored, then the handlers of the creation run; a handler that
        /// throws removes the object again and the exception reaches the person.
        /// </summary>
        public ObjVerEx CreateObject(int userId, int objectType, PropertyValues properties, IEnumerable<(string Title, string Extension, byte[] Content)> files = null)
        {
            var objVer = PermanentVault.AddObject(objectType, properties, files);
            try
            {
                Raise(MFEventHandlerType.MFEventHandlerBeforeCreateNewObjectFinalize, userId, objVer);
            }
            catch
            {
                PermanentVault.Objects.Remove((objVer.Type, objVer.ID));
                throw;
            }
            return new ObjVerEx(PermanentVault, new ObjVer { Type = objVer.Type, ID = objVer.ID });
        }

        /// <summary>A person checks in changes: a new version with them, then the handlers; a throw drops that version.</summary>
        public ObjVerEx CheckInChanges(int userId, ObjID objID, Action<ObjVerEx> change, IEnumerable<(string Title, string Extension, byte[] Content)> newFiles = null)
        {
            var current = new ObjVerEx(PermanentVault, new ObjVer { Type = objID.Type, ID = objID.ID });
            change(current);
            var objVer = PermanentVault.AddVersion(objID, current.Properties, newFiles);
            var stored = PermanentVault.Stored(objID.Type, objID.ID);
            try
            {
                Raise(MFEventHandlerType.MFEventHandlerBeforeCheckInChangesFinalize, userId, objVer);
            }
            catch
            {
                stored.Versions.RemoveAll(v => v.Version >= objVer.Version);
                throw;
            }
            return new ObjVerEx(PermanentVault, new ObjVer { Type = objID.Type, ID = objID.ID });
        }

        /// <summary>A person deletes an object: the handlers run first, and a throw keeps the object.</summary>
        public void DeleteObject(int userId, ObjID objID)
        {
            Raise(MFEventHandlerType.MFEventHandlerBeforeDeleteObject, userId, new ObjVer { Type = objID.Type, ID = objID.ID });
            PermanentVault.Stored(objID.Type, objID.ID).Deleted = true;
        }

        private void Raise(MFEventHandlerType eventType, int userId, ObjVer objVer)
        {
            var env = new EventHandlerEnvironment { Vault = PermanentVault, CurrentUserID = userId, EventType = eventType, ObjVerEx = new ObjVerEx(PermanentVault, objVer) };
            foreach (var handler in GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(m => m.GetCustomAttributes<EventHandlerAttribute>().Any(a => a.EventType == eventType)))
            {
                try
                {
                    handler.Invoke(this, new object[] { env });
                }
                catch (TargetInvocationException ex)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
            }
        }

        /// <summary>Runs every pending task through the processor marked for its queue and type; returns one line per task.</summary>
        public List<string> RunPendingTasks()
        {
            var results = new List<string>();
            while (true)
            {
                (string QueueId, string TaskType, Type DirectiveType, string Json) task;
                lock (TaskManager.Pending)
                {
                    if (TaskManager.Pending.Count == 0) return results;
                    task = TaskManager.Pending[0];
                    TaskManager.Pending.RemoveAt(0);
                }
                var processor = GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .FirstOrDefault(m => m.GetCustomAttributes<TaskProcessorAttribute>().Any(a => a.QueueId == task.QueueId && a.TaskType == task.TaskType));
                if (processor == null)
                {
                    results.Add($"{task.TaskType}: no processor");
                    continue;
                }
                var jobType = processor.GetParameters()[0].ParameterType;
                var job = Activator.CreateInstance(jobType);
                // A schedule queues a plain directive; its processor gets an empty one of its own type.
                var directive = TaskManager.Read(task);
                var directiveType = jobType.GetProperty("Directive").PropertyType;
                jobType.GetProperty("Directive").SetValue(job, directiveType.IsInstanceOfType(directive) ? directive : Activator.CreateInstance(directiveType));
                jobType.GetProperty("Vault").SetValue(job, PermanentVault);
                try
                {
                    processor.Invoke(this, new[] { job });
                    results.Add($"{task.TaskType}: done");
                }
                catch (TargetInvocationException ex)
                {
                    results.Add($"{task.TaskType}: failed: {ex.InnerException.Message}");
                }
            }
        }
    }
}

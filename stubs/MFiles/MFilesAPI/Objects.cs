// Stand-in for the M-Files server API (MFilesAPI): objects with versions, properties and files, user accounts. Not the product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MFilesAPI
{
    public enum MFEventHandlerType { MFEventHandlerBeforeCreateNewObjectFinalize, MFEventHandlerBeforeCheckInChangesFinalize, MFEventHandlerBeforeDeleteObject }

    public class ObjVer
    {
        public int Type { get; set; }
        public int ID { get; set; }
        public int Version { get; set; }
        public ObjID ObjID
        {
            get { var id = new ObjID(); id.SetIDs(Type, ID); return id; }
        }
        public override string ToString() => $"{Type}-{ID}-{Version}";
    }

    public class PropertyValue
    {
        public int PropertyDef { get; set; }
        public TypedValue TypedValue { get; set; } = new TypedValue();
        /// <summary>The same typed value under its other name.</summary>
        public TypedValue Value { get => TypedValue; set => TypedValue = value; }
        public string GetValueAsLocalizedText() => TypedValue.DisplayValue;
        public string GetValueAsUnlocalizedText() => TypedValue.DisplayValue;
        /// <summary>The value as T; a text value is converted.</summary>
        public T GetValue<T>() => TypedValue.Value is T value ? value : (T)Convert.ChangeType(TypedValue.Value, typeof(T));
        internal PropertyValue Copy() => new PropertyValue { PropertyDef = PropertyDef, TypedValue = TypedValue.Clone() };
    }

    public class PropertyValueClass : PropertyValue { }

    public class PropertyValues : IEnumerable
    {
        internal readonly List<PropertyValue> Items = new List<PropertyValue>();
        public int Count => Items.Count;
        /// <summary>
        /// The index argument is ignored and the value is always appended. In M-Files, -1 appends
        /// and a positive index inserts at that 1-based position.
        /// </summary>
        public void Add(int index, PropertyValue value) => Items.Add(value);
        public PropertyValue SearchForProperty(int propertyDef) => Items.FirstOrDefault(p => p.PropertyDef == propertyDef);
        /// <summary>Sets the value, adding the property when the object lacks it.</summary>
        public void SetProperty(PropertyValue value)
        {
            Items.RemoveAll(p => p.PropertyDef == value.PropertyDef);
            Items.Add(value.Copy());
        }
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
        internal PropertyValues Copy()
        {
            var copy = new PropertyValues();
            copy.Items.AddRange(Items.Select(p => p.Copy()));
            return copy;
        }
    }

    public class ObjectFile
    {
        public int ID { get; set; }
        public int Version { get; set; }
        public string Title { get; set; }
        public string Extension { get; set; }
        public long LogicalSize { get; set; }
        public FileSize LogicalSizeEx => new FileSize { Size = LogicalSize };
        internal byte[] Content;
    }

    public class FileSize { public long Size { get; set; } }

    public class ObjectFiles : List<ObjectFile> { }

    public class ObjectVersion
    {
        public ObjVer ObjVer { get; set; }
        public string Title { get; set; }
        public int Class { get; set; }
        public bool Deleted { get; set; }
        public ObjectFiles Files { get; set; } = new ObjectFiles();
    }

    public class ObjectVersionAndProperties
    {
        public ObjVer ObjVer { get; set; }
        public ObjectVersion VersionData { get; set; }
        public PropertyValues Properties { get; set; }
    }

    public class LoginAccount
    {
        public int UserID { get; set; }
        public string AccountName { get; set; }
        public string EmailAddress { get; set; }
        public string FullName { get; set; }
    }

    /// <summary>One stored version of an object.</summary>
    internal class StoredVersion
    {
        public int Version;
        public PropertyValues Properties;
        public ObjectFiles Files = new ObjectFiles();
    }

    internal class StoredObject
    {
        public int Type, ID;
        public bool Deleted;
        public readonly List<StoredVersion> Versions = new List<StoredVersion>();
        public StoredVersion Latest => Versions[Versions.Count - 1];
    }

    public partial class Vault
    {
        internal readonly Dictionary<(int Type, int ID), StoredObject> Objects = new Dictionary<(int, int), StoredObject>();
        internal readonly List<LoginAccount> Accounts = new List<LoginAccount>();
        private int nextFileId = 1;

        public ObjectOperations ObjectOperations => new ObjectOperations(this);
        public ObjectPropertyOperations ObjectPropertyOperations => new ObjectPropertyOperations(this);
        public ObjectFileOperations ObjectFileOperations => new ObjectFileOperations(this);
        public UserOperations UserOperations => new UserOperations(this);

        /// <summary>Adds a login account, or returns the one with that account name.</summary>
        public LoginAccount AddLoginAccount(string accountName, string fullName)
        {
            var account = Accounts.FirstOrDefault(a => string.Equals(a.AccountName, accountName, StringComparison.OrdinalIgnoreCase));
            if (account == null)
                Accounts.Add(account = new LoginAccount { UserID = Accounts.Count + 1, AccountName = accountName, EmailAddress = accountName.Contains("@") ? accountName : "", FullName = fullName ?? accountName });
            return account;
        }

        internal StoredObject Stored(int type, int id) =>
            Objects.TryGetValue((type, id), out var stored) ? stored : throw new Exception($"Not found: object {type}-{id}.");

        internal StoredVersion StoredVersion(ObjVer objVer)
        {
            var stored = Stored(objVer.Type, objVer.ID);
            return objVer.Version <= 0 ? stored.Latest : stored.Versions.FirstOrDefault(v => v.Version == objVer.Version) ?? throw new Exception($"Not found: version {objVer}.");
        }

        /// <summary>Stores a new object with its first version and returns its id.</summary>
        internal ObjVer AddObject(int type, PropertyValues properties, IEnumerable<(string Title, string Extension, byte[] Content)> files)
        {
            var id = Objects.Keys.Where(k => k.Type == type).Select(k => k.ID).DefaultIfEmpty(0).Max() + 1;
            var stored = new StoredObject { Type = type, ID = id };
            var version = new StoredVersion { Version = 1, Properties = properties.Copy() };
            AddFiles(version, files);
            stored.Versions.Add(version);
            Objects[(type, id)] = stored;
            return new ObjVer { Type = type, ID = id, Version = 1 };
        }

        /// <summary>Stores the properties as the object's next version, keeping its files.</summary>
        internal ObjVer AddVersion(ObjID objID, PropertyValues properties, IEnumerable<(string Title, string Extension, byte[] Content)> newFiles = null)
        {
            var stored = Stored(objID.Type, objID.ID);
            var version = new StoredVersion { Version = stored.Latest.Version + 1, Properties = properties.Copy() };
            version.Files.AddRange(stored.Latest.Files);
            AddFiles(version, newFiles);
            stored.Versions.Add(version);
            return new ObjVer { Type = objID.Type, ID = objID.ID, Version = version.Version };
        }

        private void AddFiles(StoredVersion version, IEnumerable<(string Title, string Extension, byte[] Content)> files)
        {
            foreach (var file in files ?? Enumerable.Empty<(string, string, byte[])>())
                version.Files.Add(new ObjectFile { ID = nextFileId++, Version = 1, Title = file.Title, Extension = file.Extension, LogicalSize = file.Content.Length, Content = file.Content });
        }

        internal string TitleOf(StoredObject stored, StoredVersion version)
        {
            var classId = version.Properties.SearchForProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass)?.TypedValue.GetLookupID() ?? -1;
            var nameProperty = Classes.TryGetValue(classId, out var cls) ? cls.NamePropertyDef : 0;
            var name = version.Properties.SearchForProperty(nameProperty) ?? version.Properties.SearchForProperty(0);
            return name?.GetValueAsLocalizedText() ?? "";
        }
    }

    public class ObjectOperations
    {
        private readonly Vault vault;
        internal ObjectOperations(Vault vault) { this.vault = vault; }

        public ObjectVersionAndProperties GetObjectVersionAndProperties(ObjVer objVer, bool unused = false)
        {
            var stored = vault.Stored(objVer.Type, objVer.ID);
            var version = vault.StoredVersion(objVer);
            var exact = new ObjVer { Type = objVer.Type, ID = objVer.ID, Version = version.Version };
            var files = new ObjectFiles();
            files.AddRange(version.Files);
            return new ObjectVersionAndProperties
            {
                ObjVer = exact,
                Properties = version.Properties.Copy(),
                VersionData = new ObjectVersion
                {
                    ObjVer = exact, Title = vault.TitleOf(stored, version), Deleted = stored.Deleted, Files = files,
                    Class = version.Properties.SearchForProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass)?.TypedValue.GetLookupID() ?? -1,
                }
            };
        }

        public int GetLatestVersion(ObjID objID) => vault.Stored(objID.Type, objID.ID).Latest.Version;
        /// <summary>An object that the application itself creates: stored at once, with no events.</summary>
        public ObjectVersionAndProperties CreateNewObjectEx(int objectType, PropertyValues properties, object sourceFiles = null, bool sfd = false, bool checkIn = true) =>
            GetObjectVersionAndProperties(vault.AddObject(objectType, properties, null));
    }

    public class ObjectPropertyOperations
    {
        private readonly Vault vault;
        internal ObjectPropertyOperations(Vault vault) { this.vault = vault; }

        /// <summary>Sets the version comment of that version, as its "Version comment" property.</summary>
        public ObjectVersionAndProperties SetVersionComment(ObjVer objVer, PropertyValue comment)
        {
            vault.StoredVersion(objVer).Properties.SetProperty(new PropertyValue { PropertyDef = (int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClassAssignmentComment, TypedValue = comment.TypedValue });
            return vault.ObjectOperations.GetObjectVersionAndProperties(objVer);
        }

        public PropertyValues GetProperties(ObjVer objVer) => vault.StoredVersion(objVer).Properties.Copy();
    }

    public class ObjectFileOperations
    {
        private readonly Vault vault;
        internal ObjectFileOperations(Vault vault) { this.vault = vault; }

        public void DownloadFile(int fileId, int fileVersion, string path)
        {
            var file = vault.Objects.Values.SelectMany(o => o.Versions).SelectMany(v => v.Files).First(f => f.ID == fileId && f.Version == fileVersion);
            File.WriteAllBytes(path, file.Content);
        }

        /// <summary>Replaces the content of the file in a new version of the object that holds it.</summary>
        public void UploadFile(int fileId, int fileVersion, string path)
        {
            var owner = vault.Objects.Values.First(o => o.Latest.Files.Any(f => f.ID == fileId));
            var id = new ObjID();
            id.SetIDs(owner.Type, owner.ID);
            var version = vault.StoredVersion(vault.AddVersion(id, owner.Latest.Properties));
            var old = version.Files.First(f => f.ID == fileId);
            var content = File.ReadAllBytes(path);
            version.Files[version.Files.IndexOf(old)] = new ObjectFile { ID = fileId, Version = old.Version + 1, Title = old.Title, Extension = old.Extension, LogicalSize = content.Length, Content = content };
        }
    }

    public class UserOperations
    {
        private readonly Vault vault;
        internal UserOperations(Vault vault) { this.vault = vault; }

        public LoginAccount GetLoginAccountOfUser(int userId) =>
            vault.Accounts.FirstOrDefault(a => a.UserID == userId) ?? throw new Exception($"Not found: user {userId}.");
    }
}

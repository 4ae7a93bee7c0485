// Stand-in for the M-Files server API (MFilesAPI): the vault's metadata structure, in memory. Not the product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MFilesAPI
{
    public enum MFDataType { MFDatatypeUninitialized = 0, MFDatatypeText = 1, MFDatatypeInteger = 2, MFDatatypeFloating = 3, MFDatatypeDate = 5, MFDatatypeTimestamp = 7, MFDatatypeBoolean = 8, MFDatatypeLookup = 9, MFDatatypeMultiSelectLookup = 10, MFDatatypeMultiLineText = 13 }
    public enum MFContentType { MFContentTypeGeneric = 0, MFContentTypeURL = 1 }
    public enum MFMetadataStructureItem { MFMetadataStructureItemObjectType = 1, MFMetadataStructureItemClass = 2, MFMetadataStructureItemPropertyDef = 3, MFMetadataStructureItemValueList = 4, MFMetadataStructureItemValueListItem = 5 }
    public enum MFParentChildBehavior { MFParentChildBehaviorNone = 0 }
    public enum MFBuiltInPropertyDef { MFBuiltInPropertyDefNameOrTitle = 0, MFBuiltInPropertyDefLastModifiedBy = 23, MFBuiltInPropertyDefComment = 33, MFBuiltInPropertyDefClassAssignmentComment = 89, MFBuiltInPropertyDefClass = 100 }

    /// <summary>Aliases separated by semicolons.</summary>
    public class SemanticAliases
    {
        public string Value { get; set; } = "";
        internal bool Has(string alias) => !string.IsNullOrWhiteSpace(alias) && Value.Split(';').Any(a => a.Trim() == alias);
        internal SemanticAliases Copy() => new SemanticAliases { Value = Value };
    }

    public class AccessControlList { }

    public class ObjType
    {
        public int ID { get; set; }
        public string NameSingular { get; set; }
        public string NamePlural { get; set; }
        public bool RealObjectType { get; set; }
        public bool AllowAdding { get; set; }
        public bool ShowCreationCommandInTaskPane { get; set; }
        public int DefaultPropertyDef { get; set; } = -1;
        public AccessControlList AccessControlList { get; set; } = new AccessControlList();
        internal ObjType Copy() => (ObjType)MemberwiseClone();
    }

    public class ObjTypeAdmin
    {
        public ObjType ObjectType { get; set; } = new ObjType();
        public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
        internal ObjTypeAdmin Copy() => new ObjTypeAdmin { ObjectType = ObjectType.Copy(), SemanticAliases = SemanticAliases.Copy() };
    }

    public class PropertyDef
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public MFDataType DataType { get; set; }
        public MFContentType ContentType { get; set; }
        public bool ObjectsSearchableByThisProperty { get; set; }
        public bool BasedOnValueList { get; set; }
        public int ValueList { get; set; }
        public SearchConditions StaticFilter { get; set; } = new SearchConditions();
        internal PropertyDef Copy() => (PropertyDef)MemberwiseClone();
    }

    public class PropertyDefAdmin
    {
        public PropertyDef PropertyDef { get; set; } = new PropertyDef();
        public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
        internal PropertyDefAdmin Copy() => new PropertyDefAdmin { PropertyDef = PropertyDef.Copy(), SemanticAliases = SemanticAliases.Copy() };
    }

    public class AssociatedPropertyDef
    {
        public int PropertyDef { get; set; }
        public bool Required { get; set; }
    }

    public class AssociatedPropertyDefClass : AssociatedPropertyDef { }

    public class AssociatedPropertyDefs : IEnumerable
    {
        internal readonly List<AssociatedPropertyDef> Items = new List<AssociatedPropertyDef>();
        public int Count => Items.Count;
        /// <summary>Index -1 appends; otherwise 1-based position.</summary>
        public void Add(int index, AssociatedPropertyDef item)
        {
            if (index < 1 || index > Items.Count) Items.Add(item); else Items.Insert(index - 1, item);
        }
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
        internal AssociatedPropertyDefs Copy()
        {
            var copy = new AssociatedPropertyDefs();
            copy.Items.AddRange(Items.Select(i => new AssociatedPropertyDef { PropertyDef = i.PropertyDef, Required = i.Required }));
            return copy;
        }
    }

    public class ObjectClass
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int ObjectType { get; set; }
        public int NamePropertyDef { get; set; }
        public AssociatedPropertyDefs AssociatedPropertyDefs { get; set; } = new AssociatedPropertyDefs();
    }

    public class ObjectClassAdmin
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int ObjectType { get; set; }
        public bool Predefined { get; set; }
        public int NamePropertyDef { get; set; }
        public AssociatedPropertyDefs AssociatedPropertyDefs { get; set; } = new AssociatedPropertyDefs();
        public SemanticAliases SemanticAliases { get; set; } = new SemanticAliases();
        internal ObjectClassAdmin Copy() => new ObjectClassAdmin { ID = ID, Name = Name, ObjectType = ObjectType, Predefined = Predefined, NamePropertyDef = NamePropertyDef, AssociatedPropertyDefs = AssociatedPropertyDefs.Copy(), SemanticAliases = SemanticAliases.Copy() };
    }

    public class ObjectClassesAdmin : List<ObjectClassAdmin> { }

    public class ValueListItem
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int ValueListID { get; set; }
        public string ItemGUID { get; set; }
        public bool Deleted { get; set; }
        internal ValueListItem Copy() => (ValueListItem)MemberwiseClone();
    }

    public class ValueListItems : List<ValueListItem> { }

    public partial class Vault
    {
        internal readonly Dictionary<int, ObjTypeAdmin> ObjectTypes = new Dictionary<int, ObjTypeAdmin>();
        internal readonly Dictionary<int, PropertyDefAdmin> PropertyDefs = new Dictionary<int, PropertyDefAdmin>();
        internal readonly Dictionary<int, ObjectClassAdmin> Classes = new Dictionary<int, ObjectClassAdmin>();
        internal readonly List<ValueListItem> Items = new List<ValueListItem>();
        internal int NextId = 1000;

        public ObjectTypeOperations ObjectTypeOperations { get; }
        public ValueListOperations ValueListOperations { get; }
        public ValueListItemOperations ValueListItemOperations { get; }
        public PropertyDefOperations PropertyDefOperations { get; }
        public ClassOperations ClassOperations { get; }

        public Vault()
        {
            ObjectTypeOperations = new ObjectTypeOperations(this);
            ValueListOperations = new ValueListOperations(this);
            ValueListItemOperations = new ValueListItemOperations(this);
            PropertyDefOperations = new PropertyDefOperations(this);
            ClassOperations = new ClassOperations(this);
            // Built-in structure: the document type, the name property and the comment properties.
            ObjectTypes[0] = new ObjTypeAdmin { ObjectType = new ObjType { ID = 0, NameSingular = "Document", NamePlural = "Documents", RealObjectType = true } };
            Classes[0] = new ObjectClassAdmin { ID = 0, Name = "Unclassified Document", ObjectType = 0, Predefined = true };
            // The stub's vault starts with one object type, one class and these five property
            // definitions. A real M-Files vault comes with many more built-in object types, value
            // lists and property definitions.
            AddBuiltInProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefNameOrTitle, "Name or title", MFDataType.MFDatatypeText);
            AddBuiltInProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy, "Last modified by", MFDataType.MFDatatypeLookup);
            AddBuiltInProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefComment, "Comment", MFDataType.MFDatatypeMultiLineText);
            AddBuiltInProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefClassAssignmentComment, "Version comment", MFDataType.MFDatatypeMultiLineText);
            AddBuiltInProperty(MFBuiltInPropertyDef.MFBuiltInPropertyDefClass, "Class", MFDataType.MFDatatypeLookup);
            // No entry for this value list exists in ObjectTypes in this stub, so GetObjectType or
            // item lookups on it throw "Not found". In a real vault, this built-in property points
            // at a built-in list that exists.
            PropertyDefs[(int)MFBuiltInPropertyDef.MFBuiltInPropertyDefLastModifiedBy].PropertyDef.ValueList = 16;
        }

        private void AddBuiltInProperty(MFBuiltInPropertyDef id, string name, MFDataType type) =>
            PropertyDefs[(int)id] = new PropertyDefAdmin { PropertyDef = new PropertyDef { ID = (int)id, Name = name, DataType = type } };

        /// <summary>The id of the structure item with the alias, or -1.</summary>
        public int GetMetadataStructureItemIDByAlias(MFMetadataStructureItem item, string alias, bool unused = true)
        {
            switch (item)
            {
                case MFMetadataStructureItem.MFMetadataStructureItemObjectType:
                    return ObjectTypes.Values.Where(o => o.ObjectType.RealObjectType && o.SemanticAliases.Has(alias)).Select(o => o.ObjectType.ID).DefaultIfEmpty(-1).First();
                case MFMetadataStructureItem.MFMetadataStructureItemValueList:
                    return ObjectTypes.Values.Where(o => o.SemanticAliases.Has(alias)).Select(o => o.ObjectType.ID).DefaultIfEmpty(-1).First();
                case MFMetadataStructureItem.MFMetadataStructureItemPropertyDef:
                    return PropertyDefs.Values.Where(p => p.SemanticAliases.Has(alias)).Select(p => p.PropertyDef.ID).DefaultIfEmpty(-1).First();
                case MFMetadataStructureItem.MFMetadataStructureItemClass:
                    return Classes.Values.Where(c => c.SemanticAliases.Has(alias)).Select(c => c.ID).DefaultIfEmpty(-1).First();
            }
            return -1;
        }

        /// <summary>For the host: the id of the item named by alias, name or id, or -1.</summary>
        public int GetStructureItemID(MFMetadataStructureItem item, string text)
        {
            if (int.TryParse(text, out int id)) return id;
            var byAlias = GetMetadataStructureItemIDByAlias(item, text);
            if (byAlias != -1) return byAlias;
            bool Named(string name) => string.Equals(name, text, StringComparison.OrdinalIgnoreCase);
            switch (item)
            {
                case MFMetadataStructureItem.MFMetadataStructureItemObjectType:
                case MFMetadataStructureItem.MFMetadataStructureItemValueList:
                    return ObjectTypes.Values.Where(o => Named(o.ObjectType.NameSingular) || Named(o.ObjectType.NamePlural)).Select(o => o.ObjectType.ID).DefaultIfEmpty(-1).First();
                case MFMetadataStructureItem.MFMetadataStructureItemPropertyDef:
                    return PropertyDefs.Values.Where(p => Named(p.PropertyDef.Name)).Select(p => p.PropertyDef.ID).DefaultIfEmpty(-1).First();
                case MFMetadataStructureItem.MFMetadataStructureItemClass:
                    return Classes.Values.Where(c => Named(c.Name)).Select(c => c.ID).DefaultIfEmpty(-1).First();
            }
            return -1;
        }

        internal static T Find<T>(Dictionary<int, T> items, int id, string what) =>
            items.TryGetValue(id, out var item) ? item : throw new Exception($"Not found: {what} {id}.");
    }

    public class ObjectTypeOperations
    {
        private readonly Vault vault;
        internal ObjectTypeOperations(Vault vault) { this.vault = vault; }

        public ObjType GetObjectType(int id) => Vault.Find(vault.ObjectTypes, id, "object type").ObjectType.Copy();
        public ObjTypeAdmin GetObjectTypeAdmin(int id) => Vault.Find(vault.ObjectTypes, id, "object type").Copy();

        /// <summary>
        /// Adds a real object type with, as M-Files does, its own lookup property definition and a predefined class of the same name.
        /// </summary>
        public ObjTypeAdmin AddObjectTypeAdmin(ObjTypeAdmin admin)
        {
            var added = admin.Copy();
            added.ObjectType.ID = ++vault.NextId;
            vault.ObjectTypes[added.ObjectType.ID] = added;
            var lookup = vault.PropertyDefOperations.AddPropertyDefAdmin(new PropertyDefAdmin
            {
                PropertyDef = new PropertyDef { Name = added.ObjectType.NameSingular, DataType = MFDataType.MFDatatypeMultiSelectLookup, BasedOnValueList = true, ValueList = added.ObjectType.ID }
            }, null);
            added.ObjectType.DefaultPropertyDef = lookup.PropertyDef.ID;
            var cls = new ObjectClassAdmin { ID = ++vault.NextId, Name = added.ObjectType.NameSingular, ObjectType = added.ObjectType.ID, Predefined = true };
            cls.AssociatedPropertyDefs.Add(-1, new AssociatedPropertyDef { PropertyDef = 0, Required = true });
            vault.Classes[cls.ID] = cls;
            return added.Copy();
        }

        public bool TryGetDefaultPropertyDefID(int objectTypeId, out int propertyDefId)
        {
            propertyDefId = vault.ObjectTypes.TryGetValue(objectTypeId, out var type) ? type.ObjectType.DefaultPropertyDef : -1;
            return propertyDefId != -1;
        }
    }

    public class ValueListOperations
    {
        private readonly Vault vault;
        internal ValueListOperations(Vault vault) { this.vault = vault; }

        public ObjTypeAdmin AddValueListAdmin(ObjTypeAdmin admin)
        {
            var added = admin.Copy();
            added.ObjectType.ID = ++vault.NextId;
            added.ObjectType.RealObjectType = false;
            vault.ObjectTypes[added.ObjectType.ID] = added;
            return added.Copy();
        }

        public ObjTypeAdmin GetValueListAdmin(int id) => Vault.Find(vault.ObjectTypes, id, "value list").Copy();

        public int GetValueListIDByAlias(string alias)
        {
            var id = vault.GetMetadataStructureItemIDByAlias(MFMetadataStructureItem.MFMetadataStructureItemValueList, alias);
            return id != -1 ? id : throw new Exception($"No value list has the alias {alias}.");
        }
    }

    public class ValueListItemOperations
    {
        private readonly Vault vault;
        internal ValueListItemOperations(Vault vault) { this.vault = vault; }

        public ValueListItem AddValueListItem(int valueList, ValueListItem item, bool adminMode = true)
        {
            Vault.Find(vault.ObjectTypes, valueList, "value list");
            var added = item.Copy();
            added.ID = vault.Items.Where(i => i.ValueListID == valueList).Select(i => i.ID).DefaultIfEmpty(0).Max() + 1;
            added.ValueListID = valueList;
            added.ItemGUID = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
            vault.Items.Add(added);
            return added.Copy();
        }

        public ValueListItems GetValueListItems(int valueList, bool unused = true)
        {
            var items = new ValueListItems();
            items.AddRange(vault.Items.Where(i => i.ValueListID == valueList && !i.Deleted).Select(i => i.Copy()));
            return items;
        }

        public ValueListItem GetValueListItemByID(int valueList, int id) =>
            vault.Items.FirstOrDefault(i => i.ValueListID == valueList && i.ID == id)?.Copy() ?? throw new Exception($"Not found: value list item {id}.");

        public void RemoveValueListItem(int valueList, int id) =>
            vault.Items.First(i => i.ValueListID == valueList && i.ID == id).Deleted = true;
    }

    public class PropertyDefOperations
    {
        private readonly Vault vault;
        internal PropertyDefOperations(Vault vault) { this.vault = vault; }

        public PropertyDef GetPropertyDef(int id) => Vault.Find(vault.PropertyDefs, id, "property definition").PropertyDef.Copy();
        public PropertyDefAdmin GetPropertyDefAdmin(int id) => Vault.Find(vault.PropertyDefs, id, "property definition").Copy();

        public PropertyDefAdmin AddPropertyDefAdmin(PropertyDefAdmin admin, object unused)
        {
            var added = admin.Copy();
            if (added.PropertyDef.BasedOnValueList)
                Vault.Find(vault.ObjectTypes, added.PropertyDef.ValueList, "value list");
            added.PropertyDef.ID = ++vault.NextId;
            vault.PropertyDefs[added.PropertyDef.ID] = added;
            return added.Copy();
        }

        public void UpdatePropertyDefAdmin(PropertyDefAdmin admin)
        {
            Vault.Find(vault.PropertyDefs, admin.PropertyDef.ID, "property definition");
            vault.PropertyDefs[admin.PropertyDef.ID] = admin.Copy();
        }

        public int GetPropertyDefIDByAlias(string alias)
        {
            var id = vault.GetMetadataStructureItemIDByAlias(MFMetadataStructureItem.MFMetadataStructureItemPropertyDef, alias);
            return id != -1 ? id : throw new Exception($"No property definition has the alias {alias}.");
        }
    }

    public class ClassOperations
    {
        private readonly Vault vault;
        internal ClassOperations(Vault vault) { this.vault = vault; }

        public ObjectClassesAdmin GetObjectClassesAdmin(int objectType)
        {
            lock (vault.Classes)
            {
                var classes = new ObjectClassesAdmin();
                classes.AddRange(vault.Classes.Values.Where(c => c.ObjectType == objectType).Select(c => c.Copy()));
                return classes;
            }
        }

        public ObjectClassAdmin GetObjectClassAdmin(int id) => Vault.Find(vault.Classes, id, "class").Copy();

        public ObjectClass GetObjectClass(int id)
        {
            ObjectClassAdmin admin;
            lock (vault.Classes) admin = Vault.Find(vault.Classes, id, "class");
            return new ObjectClass { ID = admin.ID, Name = admin.Name, ObjectType = admin.ObjectType, NamePropertyDef = admin.NamePropertyDef, AssociatedPropertyDefs = admin.AssociatedPropertyDefs.Copy() };
        }

        public void UpdateObjectClassAdmin(ObjectClassAdmin admin)
        {
            lock (vault.Classes)
            {
                Vault.Find(vault.Classes, admin.ID, "class");
                vault.Classes[admin.ID] = admin.Copy();
            }
        }
    }
}

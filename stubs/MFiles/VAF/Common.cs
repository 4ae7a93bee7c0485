// Stand-in for the M-Files vault application framework (MFiles.VAF.Common): object versions with helpers, event handler
// environments, searches and changes between versions. Not the product.
using MFiles.VAF.Configuration;
using MFilesAPI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MFiles.VAF.Common
{
    /// <summary>
    /// An object version with its properties. Changes stay on this copy until <see cref="SaveProperties"/> stores them.
    /// </summary>
    public class ObjVerEx
    {
        public Vault Vault { get; }
        public ObjVer ObjVer { get; private set; }
        public PropertyValues Properties { get; private set; }

        public ObjVerEx(Vault vault, ObjVer objVer)
        {
            Vault = vault;
            var info = vault.ObjectOperations.GetObjectVersionAndProperties(objVer);
            ObjVer = info.ObjVer;
            Properties = info.Properties;
        }

        public ObjVerEx(Vault vault, ObjectVersionAndProperties info) : this(vault, info.ObjVer) { }
        public ObjVerEx(Vault vault, Lookup lookup) : this(vault, new ObjVer { Type = lookup.ObjectType, ID = lookup.Item }) { }
        public ObjVerEx(Vault vault, int type, int id, int version) : this(vault, new ObjVer { Type = type, ID = id, Version = version }) { }

        public override bool Equals(object obj) => obj is ObjVerEx other && other.Type == Type && other.ID == ID && other.Version == Version;
        public override int GetHashCode() => (Type, ID, Version).GetHashCode();

        public ObjID ObjID => ObjVer.ObjID;
        public int Type => ObjVer.Type;
        public int ID => ObjVer.ID;
        public int Version => ObjVer.Version;
        public ObjectVersion VersionData => Vault.ObjectOperations.GetObjectVersionAndProperties(ObjVer).VersionData;
        public ObjectVersionAndProperties Info => Vault.ObjectOperations.GetObjectVersionAndProperties(ObjVer);
        public int Class => Properties.SearchForProperty((int)MFBuiltInPropertyDef.MFBuiltInPropertyDefClass)?.TypedValue.GetLookupID() ?? -1;
        public string Title => Vault.TitleOf(Vault.Stored(Type, ID), new StoredVersion { Properties = Properties });
        public bool Deleted => Vault.Stored(Type, ID).Deleted;

        /// <summary>The version before this one, or null for the first.</summary>
        public ObjVerEx PreviousVersion => Version > 1 ? new ObjVerEx(Vault, new ObjVer { Type = Type, ID = ID, Version = Version - 1 }) : null;

        public bool HasProperty(MFIdentifier property) => Properties.SearchForProperty(property) != null;
        public bool HasValue(MFIdentifier property) => TryGetProperty(property, out var value) && !value.TypedValue.IsNULL();

        public bool TryGetProperty(MFIdentifier property, out PropertyValue value)
        {
            value = property == null ? null : Properties.SearchForProperty(property);
            return value != null;
        }

        public PropertyValue GetProperty(MFIdentifier property) => TryGetProperty(property, out var value) ? value : null;
        public string GetPropertyText(MFIdentifier property) => GetProperty(property)?.GetValueAsLocalizedText() ?? "";
        public int GetLookupID(MFIdentifier property) => TryGetProperty(property, out var value) && !value.TypedValue.IsNULL() ? value.TypedValue.GetLookupID() : -1;

        /// <summary>The lookups the property holds, with their object types; none when the object lacks it.</summary>
        public Lookups GetLookups(MFIdentifier property)
        {
            if (!TryGetProperty(property, out var value)) return new Lookups();
            var valueList = Vault.PropertyDefOperations.GetPropertyDef(property).ValueList;
            var lookups = value.TypedValue.GetValueAsLookups();
            foreach (Lookup lookup in lookups)
            {
                lookup.ObjectType = valueList;
                // The GUID here is built from the item ID and value list, whereas the API reports
                // each item's own stored GUID.
                lookup.ItemGUID = new Guid(lookup.Item, (short)valueList, 0, new byte[8]).ToString("B").ToUpperInvariant();
            }
            return lookups;
        }

        public List<Lookup> GetLookupsFromProperty(MFIdentifier property) => GetLookups(property).Cast<Lookup>().ToList();

        public void SetProperty(PropertyValue value) => Properties.SetProperty(value);

        public void SetProperty(MFIdentifier property, MFDataType dataType, object value)
        {
            var propertyValue = new PropertyValue { PropertyDef = property };
            propertyValue.TypedValue.SetValue(dataType, value);
            Properties.SetProperty(propertyValue);
        }

        /// <summary>Sets a lookup property to the one object.</summary>
        public void SetLookup(MFIdentifier property, MFIdentifier item)
        {
            var dataType = Vault.PropertyDefOperations.GetPropertyDef(property).DataType;
            var lookup = new Lookup { Item = item };
            if (dataType == MFDataType.MFDatatypeMultiSelectLookup)
            {
                var lookups = new Lookups();
                lookups.Add(-1, lookup);
                SetProperty(property, dataType, lookups);
            }
            else
                SetProperty(property, dataType, lookup);
        }

        /// <summary>Adds the object to a lookup property, unless it is there already.</summary>
        public void AddLookup(MFIdentifier property, MFIdentifier item)
        {
            var lookups = GetLookups(property) ?? new Lookups();
            if (lookups.Cast<Lookup>().Any(l => l.Item == item)) return;
            lookups.Add(-1, new Lookup { Item = item });
            SetProperty(property, MFDataType.MFDatatypeMultiSelectLookup, lookups);
        }

        public void RemoveLookup(MFIdentifier property, MFIdentifier item)
        {
            var lookups = GetLookups(property);
            if (lookups == null) return;
            lookups.Items.RemoveAll(l => l.Item == item);
            SetProperty(property, MFDataType.MFDatatypeMultiSelectLookup, lookups);
        }

        /// <summary>The objects of a type whose property refers to this object.</summary>
        public List<ObjVerEx> GetIndirectReferences(MFIdentifier property, MFIdentifier objectType) =>
            Vault.Objects.Values
                .Where(o => !o.Deleted && o.Type == objectType && (o.Latest.Properties.SearchForProperty(property)?.TypedValue.GetValueAsLookups().Cast<Lookup>().Any(l => l.Item == ID) ?? false))
                .Select(o => new ObjVerEx(Vault, new ObjVer { Type = o.Type, ID = o.ID })).ToList();

        /// <summary>Stores the changed properties as a new version (an application's own save: no events).</summary>
        public void SaveProperties()
        {
            ObjVer = Vault.AddVersion(ObjID, Properties);
            Properties = Properties.Copy();
        }

        public override string ToString() => $"{Title} ({ObjVer})";
    }

    public static class LookupExtensions
    {
        public static ObjVerEx ToObjVerEx(this Lookup lookup, Vault vault) => new ObjVerEx(vault, lookup);
        public static List<ObjVerEx> ToObjVerExs(this Lookups lookups, Vault vault) => lookups.Cast<Lookup>().Select(l => new ObjVerEx(vault, l)).ToList();
    }

    /// <summary>The properties whose values differ between an object version and the one before it.</summary>
    public class ObjVerChanges
    {
        private readonly ObjVerEx current;
        public ObjVerChanges(ObjVerEx current) { this.current = current; }
        public ObjVerEx OldVersion => current.PreviousVersion;

        public bool HasChanged(MFIdentifier property)
        {
            var previous = current.PreviousVersion;
            string Text(ObjVerEx o) => o != null && o.TryGetProperty(property, out var v) ? v.TypedValue.DisplayValue + "|" + string.Join(",", v.TypedValue.GetValueAsLookups().Cast<Lookup>().Select(l => l.Item)) : null;
            return Text(current) != Text(previous);
        }
    }

    public class EventHandlerEnvironment
    {
        public Vault Vault { get; set; }
        public ObjVerEx ObjVerEx { get; set; }
        public ObjVer ObjVer => ObjVerEx?.ObjVer;
        public int CurrentUserID { get; set; }
        public MFEventHandlerType EventType { get; set; }
    }

    /// <summary>Marks a method that the framework calls for the event.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class EventHandlerAttribute : Attribute
    {
        /// <summary>
        /// Only the event type is kept in this stub, while the framework's attribute can also limit
        /// a handler by class or object type.
        /// </summary>
        public MFEventHandlerType EventType { get; }
        public EventHandlerAttribute(MFEventHandlerType eventType) { EventType = eventType; }
    }

    /// <summary>A search over the vault's objects: all conditions must hold.</summary>
    public class MFSearchBuilder
    {
        private readonly Vault vault;
        private readonly List<Func<StoredObject, bool>> conditions = new List<Func<StoredObject, bool>>();

        public MFSearchBuilder(Vault vault) { this.vault = vault; }

        private static string Text(StoredObject o, int property) => o.Latest.Properties.SearchForProperty(property)?.TypedValue.DisplayValue;

        public MFSearchBuilder ObjType(MFIdentifier objectType) { int type = objectType; conditions.Add(o => o.Type == type); return this; }
        public MFSearchBuilder Deleted(bool deleted) { conditions.Add(o => o.Deleted == deleted); return this; }
        /// <summary>
        /// The data type argument is ignored and values are matched as display text without regard
        /// to case, unlike the framework, which builds a typed search condition from the data type
        /// and value.
        /// </summary>
        public MFSearchBuilder Property(MFIdentifier property, MFDataType dataType, object value) { int id = property; conditions.Add(o => string.Equals(Text(o, id), Convert.ToString(value), StringComparison.OrdinalIgnoreCase)); return this; }
        public MFSearchBuilder PropertyNot(MFIdentifier property, MFDataType dataType, object value) { int id = property; conditions.Add(o => !string.Equals(Text(o, id) ?? "", Convert.ToString(value), StringComparison.OrdinalIgnoreCase)); return this; }
        public MFSearchBuilder PropertyNotMissing(MFIdentifier property) { int id = property; conditions.Add(o => !string.IsNullOrEmpty(Text(o, id))); return this; }

        public List<ObjVerEx> FindEx() =>
            vault.Objects.Values.Where(o => conditions.All(c => c(o))).Select(o => new ObjVerEx(vault, new ObjVer { Type = o.Type, ID = o.ID })).ToList();

        public ObjVerEx FindOneEx() => FindEx().FirstOrDefault();
    }
}

namespace MFiles.VAF.Configuration.JsonAdaptor
{
    public partial class SearchConditionsJA
    {
        /// <summary>Whether every condition holds for the object; an empty list matches every object.</summary>
        public bool IsMatch(MFiles.VAF.Common.ObjVerEx objVerEx, bool unusedLatest = true, int unusedUser = -100)
        {
            foreach (var condition in this)
            {
                int property = condition.Expression.PropertyDef.Resolve(objVerEx.Vault, MFMetadataStructureItem.MFMetadataStructureItemPropertyDef);
                var actual = objVerEx.TryGetProperty(property, out var value) ? value.TypedValue : null;
                var expected = new TypedValue();
                expected.SetValue(condition.TypedValue.DataType, condition.TypedValue.Value);
                bool equal = actual != null && !actual.IsNULL()
                    ? (actual.Value is Lookup || actual.Value is Lookups ? actual.GetLookupID() == expected.GetLookupID() : string.Equals(actual.DisplayValue, expected.DisplayValue, StringComparison.OrdinalIgnoreCase))
                    : expected.IsNULL();
                if (equal != (condition.ConditionType == MFConditionType.MFConditionTypeEqual))
                    return false;
            }
            return true;
        }
    }
}

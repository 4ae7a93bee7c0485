// Stand-in for the M-Files server API (MFilesAPI): typed values, lookups and search conditions. Not the product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace MFilesAPI
{
    /// <summary>
    /// Only equal and not-equal are defined in this stub, while the MFilesAPI enum has many more
    /// condition types, such as greater-than and contains.
    /// </summary>
    public enum MFConditionType { MFConditionTypeEqual = 1, MFConditionTypeNotEqual = 2 }

    public class Lookup
    {
        public int Item { get; set; }
        public int ObjectType { get; set; }
        public string DisplayValue { get; set; }
        public string ItemGUID { get; set; }
        public bool Deleted { get; set; }
        internal Lookup Copy() => (Lookup)MemberwiseClone();
    }

    public class Lookups : IEnumerable
    {
        internal readonly List<Lookup> Items = new List<Lookup>();
        public int Count => Items.Count;
        /// <summary>Index -1 appends.</summary>
        public void Add(int index, Lookup lookup)
        {
            if (index < 0 || index >= Items.Count) Items.Add(lookup); else Items.Insert(index, lookup);
        }
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>A value with its data type: text, number, boolean, a lookup or several lookups.</summary>
    public class TypedValue
    {
        public MFDataType DataType { get; private set; }
        public object Value { get; private set; }
        public string DisplayValue => Value is Lookups lookups ? string.Join("; ", lookups.Items.Select(l => l.DisplayValue ?? l.Item.ToString())) : Value is Lookup lookup ? lookup.DisplayValue ?? lookup.Item.ToString() : Value?.ToString() ?? "";
        public bool IsNULL() => Value == null || (Value is string text && text.Length == 0) || (Value is Lookups lookups && lookups.Count == 0);

        public void SetValue(MFDataType dataType, object value)
        {
            DataType = dataType;
            switch (dataType)
            {
                case MFDataType.MFDatatypeLookup:
                    Value = value is Lookup lookup ? lookup.Copy() : value is int id ? new Lookup { Item = id } : null;
                    break;
                case MFDataType.MFDatatypeMultiSelectLookup:
                    var lookups = new Lookups();
                    if (value is Lookups given) lookups.Items.AddRange(given.Items.Select(l => l.Copy()));
                    else if (value is Lookup one) lookups.Items.Add(one.Copy());
                    else if (value is IEnumerable<int> ids) lookups.Items.AddRange(ids.Select(i => new Lookup { Item = i }));
                    Value = lookups;
                    break;
                case MFDataType.MFDatatypeBoolean:
                    Value = value is string b ? (b.Length == 0 ? (object)null : bool.Parse(b)) : value;
                    break;
                default:
                    Value = value;
                    break;
            }
        }

        public void SetValueToNULL(MFDataType dataType) => SetValue(dataType, null);
        public void SetValueToLookup(Lookup lookup) => SetValue(MFDataType.MFDatatypeLookup, lookup);
        public void SetValueToMultiSelectLookup(Lookups lookups) => SetValue(MFDataType.MFDatatypeMultiSelectLookup, lookups);
        public Lookup GetValueAsLookup() => Value as Lookup ?? (Value as Lookups)?.Items.FirstOrDefault() ?? new Lookup { Item = -1 };
        public Lookups GetValueAsLookups()
        {
            if (Value is Lookups lookups) return lookups;
            var result = new Lookups();
            if (Value is Lookup lookup) result.Items.Add(lookup);
            return result;
        }
        public int GetLookupID() => GetValueAsLookup().Item;
        public string GetValueAsUnlocalizedText() => DisplayValue;
        public TypedValue Clone()
        {
            var copy = new TypedValue();
            copy.SetValue(DataType, Value);
            return copy;
        }
    }

    public class TypedValueClass : TypedValue { }

    public class Expression
    {
        public int DataPropertyValuePropertyDef { get; private set; } = -1;
        /// <summary>
        /// Only the property definition is recorded in this stub, and the behavior and third
        /// argument are ignored, whereas the API expression honours the parent-child behavior and
        /// data function call.
        /// </summary>
        public void SetPropertyValueExpression(int propertyDef, MFParentChildBehavior behavior, object unused = null) => DataPropertyValuePropertyDef = propertyDef;
    }

    public class ExpressionClass : Expression { }

    public class SearchCondition
    {
        public Expression Expression { get; set; } = new Expression();
        public MFConditionType ConditionType { get; set; }
        public TypedValue TypedValue { get; set; } = new TypedValue();

        public void Set(Expression expression, MFConditionType conditionType, TypedValue typedValue)
        {
            Expression = expression;
            ConditionType = conditionType;
            TypedValue = typedValue;
        }
    }

    public class SearchConditions : IEnumerable
    {
        internal readonly List<SearchCondition> Items = new List<SearchCondition>();
        public int Count => Items.Count;
        public void Add(int index, SearchCondition condition)
        {
            if (index < 0 || index >= Items.Count) Items.Add(condition); else Items.Insert(index, condition);
        }
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }
}

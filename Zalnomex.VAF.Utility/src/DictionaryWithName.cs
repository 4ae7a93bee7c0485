using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Zalnomex.VAF.Utility
{
    /// <summary>
    /// Struct to hold data with a name.
    /// </summary>
    public struct DictionaryWithNameData<D>
    {
        /// <summary>
        /// Name and Data are both settable, but the struct is a value type, so dict[key].Name = x
        /// does not compile; replace the whole entry (for example through AddOrUpdate) to change
        /// it.
        /// </summary>
        public string Name { get; set; }
        public D Data { get; set; }
        /// <summary>
        /// Arguments are data first, then name, the reverse of the property order above; swapping
        /// them with a string data type compiles without error.
        /// </summary>
        public DictionaryWithNameData(D data, string name)
        {
            // A struct constructor must assign every auto-property before it returns, so both
            // assignments are required.
            Data = data;
            Name = name;
        }

    }
    /// <summary>
    /// Dictionary class to hold data with a name.
    /// </summary>
    /// <typeparam name="T">Key of the Dictionary.</typeparam>
    /// <typeparam name="E">Data asigned to the key Dictionary.</typeparam>
    public class DictionaryWithName<T, E> : Dictionary<T, DictionaryWithNameData<E>>
    {
        /// <summary>
        /// Each constructor only forwards to Dictionary, so key rules are the base ones: a null key
        /// throws, and Add with a duplicate key throws ArgumentException.
        /// </summary>
        public DictionaryWithName() : base() { }

        //
        // Summary:
        //     Initializes a new instance of the System.Collections.Generic.Dictionary`2 class
        //     that is empty, has the specified initial capacity, and uses the default equality
        //     comparer for the key type.
        public DictionaryWithName(int capacity) : base(capacity) { }

        //
        // Summary:
        //     Initializes a new instance of the System.Collections.Generic.Dictionary`2 class
        //     that is empty, has the default initial capacity, and uses the specified
        //     System.Collections.Generic.IEqualityComparer`1 .
        //
        // Parameters:
        //   comparer:
        //     The System.Collections.Generic.IEqualityComparer`1 implementation to use when
        //     comparing keys, or null to use the default System.Collections.Generic.EqualityComparer`1
        //     for the type of the key.

        public DictionaryWithName(IEqualityComparer<T> comparer) : base(comparer) { }
        //
        // Summary:
        //     Initializes a new instance of the System.Collections.Generic.Dictionary`2 class
        //     that contains elements copied from the specified System.Collections.Generic.IDictionary`2
        //     and uses the default equality comparer for the key type.
        //
        // Parameters:
        //   dictionary:
        //     The System.Collections.Generic.IDictionary`2 whose elements are copied to the
        //     new System.Collections.Generic.Dictionary`2 .
        //
        // Exceptions:
        //   T:System.ArgumentNullException:
        //     dictionary is null.
        //
        //   T:System.ArgumentException:
        //     dictionary contains one or more duplicate keys.

        public DictionaryWithName(IDictionary<T, DictionaryWithNameData<E>> dictionary) : base(dictionary) { }
        //
        // Summary:
        //     Initializes a new instance of the System.Collections.Generic.Dictionary`2 class
        //     that is empty, has the specified initial capacity, and uses the specified
        //     System.Collections.Generic.IEqualityComparer`1 .
        //
        // Parameters:
        //   capacity:
        //     The initial number of elements that the System.Collections.Generic.Dictionary`2
        //     can contain.
        //
        //   comparer:
        //     The System.Collections.Generic.IEqualityComparer`1 implementation to use when
        //     comparing keys, or null to use the default System.Collections.Generic.EqualityComparer`1
        //     for the type of the key.
        //
        // Exceptions:
        //   T:System.ArgumentOutOfRangeException:
        //     capacity is less than 0.

        public DictionaryWithName(int capacity, IEqualityComparer<T> comparer) : base(capacity, comparer) { }
        //
        // Summary:
        //     Initializes a new instance of the System.Collections.Generic.Dictionary`2 class
        //     that contains elements copied from the specified System.Collections.Generic.IDictionary`2
        //     and uses the specified System.Collections.Generic.IEqualityComparer`1.
        //
        // Parameters:
        //   dictionary:
        //     The System.Collections.Generic.IDictionary`2 whose elements are copied to the
        //     new System.Collections.Generic.Dictionary`2 .
        //
        //   comparer:
        //     The System.Collections.Generic.IEqualityComparer`1 implementation to use when
        //     comparing keys, or null to use the default System.Collections.Generic.EqualityComparer`1
        //     for the type of the key.
        //
        // Exceptions:
        //   T:System.ArgumentNullException:
        //     dictionary is null.
        //
        //   T:System.ArgumentException:
        //     dictionary contains one or more duplicate keys.

        public DictionaryWithName(IDictionary<T, DictionaryWithNameData<E>> dictionary, IEqualityComparer<T> comparer) : base(dictionary, comparer) { }
        //
        // Summary:
        //     Initializes a new instance of the System.Collections.Generic.Dictionary`2 class
        //     with serialized data.
        //
        // Parameters:
        //   info:
        //     A System.Runtime.Serialization.SerializationInfo object containing the information
        //     required to serialize the System.Collections.Generic.Dictionary`2 .
        //
        //   context:
        //     A System.Runtime.Serialization.StreamingContext structure containing the source
        //     and destination of the serialized stream associated with the System.Collections.Generic.Dictionary`2
        //     .

        protected DictionaryWithName(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}

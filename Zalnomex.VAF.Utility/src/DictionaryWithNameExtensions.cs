using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalnomex.VAF.Utility
{
    /// <summary>
    /// Extensions for DictionaryWithName class.
    /// </summary>
    public static class DictionaryWithNameExtensions
    {
        /// <summary>
        /// Converts an IEnumerable<KeyValuePair<TKey,DictionaryWithNameData<TData>>> to a DictionaryWithName<TKey,TData>.
        /// </summary>
        /// <returns>return a new DictionaryWithName<TKey,TData>.</returns>
        public static DictionaryWithName<TKey, TData> ToDictionaryWithNameData<TKey, TData>(this IEnumerable<KeyValuePair<TKey, DictionaryWithNameData<TData>>> source)
        {
            // The intermediate ToDictionary uses the default key comparer, so keys that a custom
            // comparer would merge are still kept apart, and a duplicate key throws
            // ArgumentException. For example, keys "A" and "a" give two entries, and the result
            // then uses the default comparer as well.
            return new DictionaryWithName<TKey, TData>(source.ToDictionary(e => e.Key, e => e.Value));
        }
        /// <summary>
        /// Converts an IEnumerable<TSource> to a DictionaryWithName<TKey,TData> using the given key, element and name selectors.
        /// </summary>
        /// <returns>a new DictionaryWithName<TKey,TData>.</returns>
        /// <exception cref="ArgumentNullException">source, keySelector or elementSelector is null.</exception>
        public static DictionaryWithName<TKey, TData> ToDictionaryWithNameData<TSource, TKey, TData>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector, Func<TSource, TData> elementSelector, Func<TSource, string> nameSelector)
        {
            // The null checks run before any element is read, so a bad argument throws before
            // anything is enumerated.
            if (source == null)
                throw new ArgumentNullException("source");
            if (keySelector == null)
                throw new ArgumentNullException("keySelector");
            if (elementSelector == null)
                throw new ArgumentNullException("elementSelector");
            // The result always uses the default key comparer; a caller needing another comparer
            // must build the dictionary directly.
            DictionaryWithName<TKey, TData> dictionary = new DictionaryWithName<TKey, TData>();
            // Add throws ArgumentException on the first duplicate key, so an input with repeated
            // keys fails part-way and no dictionary is returned; run DistinctByKey first if
            // repeats are expected.
            foreach (TSource element in source)
                dictionary.Add(keySelector(element), new DictionaryWithNameData<TData>(elementSelector(element), nameSelector(element)));
            return dictionary;
        }
        /// <summary>
        /// Converts a DictionaryWithName<TKey,TData> to a Dictionary<TKey,string> holding the names.
        /// </summary>
        public static Dictionary<TKey, string> ToDictionaryName<TKey, TData>(this DictionaryWithName<TKey, TData> source)
        {
            // Only the names are copied; the data values are dropped and the result uses the
            // default key comparer.
            return source.ToDictionary(e => e.Key, e => e.Value.Name);
        }
        /// <summary>
        /// Converts an IEnumerable<KeyValuePair<TKey,TElement>> to a Dictionary<TKey,TElement>.
        /// </summary>
        public static Dictionary<TKey, TElement> ToDictionary<TKey, TElement>(this IEnumerable<KeyValuePair<TKey, TElement>> source)
        {
            // This is more specific than the generic Enumerable.ToDictionary overload, so calls on
            // a pair sequence with no selectors bind here.
            return source.ToDictionary(e => e.Key, e => e.Value);
        }
        /// <summary>
        /// Add or update a key value pair to a DictionaryWithNameData.
        /// </summary>
        public static void AddOrUpdate<TKey, TData>(this DictionaryWithName<TKey, TData> source, TKey key, DictionaryWithNameData<TData> value)
        {
            // Checking first keeps Add from throwing on an existing key; the indexer alone would
            // also add a missing key, so both branches end with the key mapped to value.
            if (source.ContainsKey(key) == true)
                source[key] = value;
            else
                source.Add(key, value);
        }
    }
}

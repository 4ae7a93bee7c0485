// Stand-in for the M-Files vault application framework extensions (MFiles.VAF.Extensions). Not the product.
using System;
using System.Collections.Generic;

namespace MFiles.VAF.Extensions
{
    public static partial class EnumerableExtensionMethods
    {
        /// <summary>Sets the value of the key, adding the key when it is missing.</summary>
        public static void AddOrUpdate<TKey, TValue>(this IDictionary<TKey, TValue> source, TKey key, TValue value) => source[key] = value;

        /// <summary>Yields the first element of each key, in source order.</summary>
        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            var seen = new HashSet<TKey>();
            foreach (var item in source)
            {
                if (seen.Add(keySelector(item)))
                    yield return item;
            }
        }
    }
}

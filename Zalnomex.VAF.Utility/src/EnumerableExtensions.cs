using MFiles.VAF.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace Zalnomex.VAF.Utility
{
    /// <summary>
    /// Extension class containing extension methods useful in linq based on dictionaries.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Do an operation similar to a left-complement on a dictionary but only except on the keys.
        /// </summary>
        public static IEnumerable<KeyValuePair<T, U>> ExceptOnlyOnKey<T, U>(this IEnumerable<KeyValuePair<T, U>> first, IEnumerable<KeyValuePair<T, U>> second)
        {
            // Except compares only keys, so a pair from first with a key found in second is
            // dropped even when the values differ. Its result also yields each key once: first
            // [(1,a),(1,b),(2,c)] minus [(2,x)] gives only (1,a).
            return first.Except(second, new KeyValuePairEqualityComparerOnlyOnKey<T, U>());
        }
        /// <summary>
        /// Do an operation similar to a set-intersection on a dictionary but only on the keys.
        /// </summary>
        public static IEnumerable<KeyValuePair<T, U>> IntersectOnlyOnKey<T, U>(this IEnumerable<KeyValuePair<T, U>> first, IEnumerable<KeyValuePair<T, U>> second)
        {
            // Intersect also yields each key once and keeps the pair from first, so the values
            // from second are never returned.
            return first.Intersect(second, new KeyValuePairEqualityComparerOnlyOnKey<T, U>());
        }
        /// <summary>
        /// Removes the duplicate keys from the sequence based on the key.
        /// </summary>
        public static IEnumerable<KeyValuePair<T, U>> DistinctByKey<T, U>(this IEnumerable<KeyValuePair<T, U>> source)
        {
            // The first pair seen for each key is kept and later ones are dropped, so input order
            // decides which value remains.
            return source.DistinctBy(x => x.Key);
        }
    }
}

using System.Collections.Generic;

namespace Zalnomex.VAF.Utility
{
    /// <summary>
    /// Class which helps to compare keyValuePairs based only on the keys.
    /// </summary>
    public class KeyValuePairEqualityComparerOnlyOnKey<T, U> : IEqualityComparer<KeyValuePair<T, U>>
    {
        /// <summary>
        /// The default comparer is used for keys; a caller needing case-insensitive strings, for
        /// example, gets no way to pass one in.
        /// </summary>
        static readonly EqualityComparer<T> KeyComparer = EqualityComparer<T>.Default;

        public bool Equals(KeyValuePair<T, U> x, KeyValuePair<T, U> y) => KeyComparer.Equals(x.Key, y.Key);
        
        /// <summary>
        /// The hash must depend on the key alone so that it stays consistent with Equals; hashing
        /// the value too would make equal keys miss each other.
        /// </summary>
        public int GetHashCode(KeyValuePair<T, U> obj) => KeyComparer.GetHashCode(obj.Key);
    }
}

/*
 * Supplies a DistinctBy extension that yields only the elements of a sequence whose selected key
 * has not been seen before, keeping the first element for each key and the source order.
 */
using System;
using System.Collections.Generic;

namespace RvtSheetsToDWG.Lib {
    internal static class MoreEnumerable {
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector) {
            return DistinctBy(source, keySelector, null);
        }

        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector, IEqualityComparer<TKey> comparer) {
            if (source == null) throw new ArgumentNullException("source");
            if (keySelector == null) throw new ArgumentNullException("keySelector");
            return DistinctByImpl(source, keySelector, comparer);
        }
        /// <summary>
        /// Split from the public overloads so their null checks throw at call time, while this
        /// iterator body runs lazily; a null comparer makes the HashSet use the key type's default
        /// equality.
        /// </summary>
        static IEnumerable<TSource> DistinctByImpl<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector, IEqualityComparer<TKey> comparer) {
            HashSet<TKey> knownKeys = new HashSet<TKey>(comparer);
            foreach (TSource element in source) {
                if (knownKeys.Add(keySelector(element))) {
                    yield return element;
                }
            }
        }
    }
}

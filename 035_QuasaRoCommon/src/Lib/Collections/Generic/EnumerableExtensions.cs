/*
 * Filters a sequence so each key from the selector passes once, keeping the first element that
 * carries it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuasaRo.Common.Lib.Collections.Generic
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            var knownKeys = new HashSet<TKey>();
            var checkForNull = (typeof(TSource).IsValueType == false);
            // For reference types, null elements are dropped before their key is taken;
            // HashSet.Add returns false for a key already seen, which rejects later duplicates.
            return source.Where(element => (!checkForNull || (!Equals(element, default(TSource)))) && knownKeys.Add(keySelector(element)));
        }
    }
}

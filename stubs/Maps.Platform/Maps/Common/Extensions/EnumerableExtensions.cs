// Stand-in for the plug-in framework's sequence helpers.
using System;
using System.Collections.Generic;

namespace Maps.Common.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>The items in order, leaving out each one whose key an earlier item had.</summary>
        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> items, Func<T, TKey> key)
        {
            HashSet<TKey> seen = new HashSet<TKey>();
            foreach (T item in items)
            {
                if (seen.Add(key(item)))
                {
                    yield return item;
                }
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace QuasaRo.Core.Service
{
    /// <summary>
    /// Runs an action on a list page by page.
    /// </summary>
    internal static class CollectionExtensions
    {
        /// <summary>
        /// Calls action once for each page of at most pageSize items, in order; the last page may
        /// be shorter and an empty list gives no call.
        /// </summary>
        public static void Paginate<T>(this IList<T> list, int pageSize, Action<IList<T>> action)
        {
            if (pageSize <= 0) throw new ArgumentOutOfRangeException(nameof(pageSize));
            for (int offset = 0; offset < list.Count; offset += pageSize)
            {
                action(list.Skip(offset).Take(pageSize).ToList());
            }
        }
    }
}

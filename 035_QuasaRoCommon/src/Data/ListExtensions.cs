/*
 * Collection helpers: a depth-first search through nested category lists, lazy fixed-size batching
 * of any sequence, and two ways to join strings, which behave differently on empty input.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuasaRo.Common.Data
{
    public static class ListExtensions
    {
        public static Category FindCategory(this IList<Category> categories, int id)
        {
            // This check also ends the recursion, because a child's null or empty Categories list
            // returns null here.
            if (categories == null || categories.Count == 0)
            {
                return null;
            }
           
            foreach (var category in categories)
            {
                if (category.Id == id)
                {
                    return category;
                }
                // Searches each category's subtree before moving to the next sibling, so the first
                // match in pre-order wins.
                var childCategory = category.Categories.FindCategory(id);
                if (childCategory != null)
                {
                    return childCategory;
                }
            }
            return default(Category);
        }

        public static IEnumerable<IList<T>> Batch<T>(this IEnumerable<T> list, int size)
        {
            // Runs lazily; the enumerator is disposed when iteration finishes or when the caller
            // stops early.
            using (var enumerator = list.GetEnumerator())
            {
                while (true)
                {
                    var chunk = new List<T>(size);
                    for (var i = 0; i < size && enumerator.MoveNext(); i++)
                    {
                        chunk.Add(enumerator.Current);
                    }
                    // Example: five items with size 2 yield [a,b], [c,d] and [e]. Size 0 yields
                    // nothing, and a negative size makes the List constructor throw.
                    if (chunk.Count == 0)
                    {
                        break;
                    }
                    yield return chunk;
                }
            }
        }

        public static string Csv(this IEnumerable<string> e)
        {
            if (e == null)
            {
                return null;
            }

            using (var enumerator = e.GetEnumerator())
            {
                if (!enumerator.MoveNext())
                {
                    return null;
                }
                var result = enumerator.Current;
                while (enumerator.MoveNext())
                {
                    result += "," + enumerator.Current;
                }
                return result;
            }
        }

        public static string Join(this IEnumerable<string> e, string separator = ",")
        {
            // Unlike Csv, an empty sequence makes Aggregate throw InvalidOperationException
            // instead of returning null.
            return e.Aggregate((a, b) => a + separator + b);
        }
    }
}

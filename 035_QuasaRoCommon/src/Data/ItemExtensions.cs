/*
 * Checks whether any item in a sequence has the given integer Id; a null sequence gives false.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuasaRo.Common.Data
{
    public static class ItemExtensions
    {
        public static bool Contains(this IEnumerable<IItem<int>> items, int id)
        {
            if (items == null)
            {
                return false;
            }
            return items.Any(item => Equals(item.Id, id));
        }
    }
}

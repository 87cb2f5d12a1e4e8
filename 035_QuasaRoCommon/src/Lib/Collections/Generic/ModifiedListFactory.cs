/*
 * Implements IListFactory for ModifiedList<T>, creating one with the given starting capacity and
 * forwarding index searches to its FindIndex.
 */
using System;

namespace QuasaRo.Common.Lib.Collections.Generic
{
    [Serializable]
    public class ModifiedListFactory<T> : IListFactory<T, ModifiedList<T>>
    {
        public ModifiedList<T> Create(int capacity)
        {
            return new ModifiedList<T>(capacity);
        }

        public int FindIndex(ModifiedList<T> list, Predicate<T> match)
        {
            return list.FindIndex(match);
        }
    }
}

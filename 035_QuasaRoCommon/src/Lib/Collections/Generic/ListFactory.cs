/*
 * Implements IListFactory for List<T>, creating a list with the given starting capacity and
 * forwarding index searches to List.FindIndex.
 */
using System;
using System.Collections.Generic;

namespace QuasaRo.Common.Lib.Collections.Generic
{
    [Serializable]
    public class ListFactory<T> : IListFactory<T, List<T>>
    {
        public List<T> Create(int capacity)
        {
            return new List<T>(capacity);
        }

        public int FindIndex(List<T> list, Predicate<T> match)
        {
            return list.FindIndex(match);
        }
    }
}

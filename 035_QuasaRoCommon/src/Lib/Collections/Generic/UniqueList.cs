/*
 * A list that rejects duplicate items, backed by a List<T> from ListFactory. The constructors only
 * forward to UniqueListBase and differ in how equality is decided and whether duplicates throw or
 * are ignored.
 */
namespace QuasaRo.Common.Lib.Collections.Generic
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class UniqueList<T> : UniqueListBase<T, List<T>, ListFactory<T>>
    {
        public UniqueList(int capacity) : base(capacity)
        {
        }

        public UniqueList(bool quiet = DefaultQuiet, int capacity = DefaultCapacity) : base(quiet, capacity)
        {
        }

        public UniqueList(Func<T, T, bool> comparer, bool quiet = DefaultQuiet, int capacity = DefaultCapacity) : base(comparer, quiet, capacity)
        {
        }

        public UniqueList(IEqualityComparer<T> comparer, bool quiet = DefaultQuiet, int capacity = DefaultCapacity) : base(comparer, quiet, capacity)
        {
        }
    }
}

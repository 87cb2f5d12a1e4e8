/*
 * The unique list variant backed by ModifiedList<T> from ModifiedListFactory. Besides forwarding
 * its constructors, it exposes the inner list's IsModified flag for reading and resetting.
 */
namespace QuasaRo.Common.Lib.Collections.Generic
{
    using System;
    using System.Collections.Generic;

    [Serializable]
    public class UniqueModifiedList<T> : UniqueListBase<T, ModifiedList<T>, ModifiedListFactory<T>>
    {
        public UniqueModifiedList(int capacity) : base(capacity)
        {
        }

        public UniqueModifiedList(bool quiet = DefaultQuiet, int capacity = DefaultCapacity) : base(quiet, capacity)
        {
        }

        public UniqueModifiedList(Func<T, T, bool> comparer, bool quiet = DefaultQuiet, int capacity = DefaultCapacity) : base(comparer, quiet, capacity)
        {
        }

        public UniqueModifiedList(IEqualityComparer<T> comparer, bool quiet = DefaultQuiet, int capacity = DefaultCapacity) : base(comparer, quiet, capacity)
        {
        }

        /// <summary>
        /// Get and set pass straight through to the inner list, which decides when the flag
        /// changes.
        /// </summary>
        public bool IsModified { get => InnerList.IsModified; set => InnerList.IsModified = value; }
    }
}

/*
 * Implements IList<T> over an inner list while keeping every item unique. Add, Insert and the
 * indexer check for an existing equal item first, and removals pass straight to the inner list.
 * Equality comes from the Comparer when one is set, and otherwise from the inner list's own
 * Contains and IndexOf. TListFactory creates the inner list and does the comparer-based index
 * searches, which lets subclasses swap in another list type.
 */
namespace QuasaRo.Common.Lib.Collections.Generic
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Text;

    [Serializable]
    public abstract class UniqueListBase<T, TList, TListFactory> : IList<T>
        where TList : class, IList<T>, new() where TListFactory : class, IListFactory<T, TList>, new()
    {
        protected const int DefaultCapacity = 16;

        protected const bool DefaultQuiet = false;

        private TList _innerList;

        private readonly TListFactory _listFactory;

        /// <summary>
        /// Created on first access with the default capacity if it is still null. The constructors
        /// normally set it with the requested capacity.
        /// </summary>
        protected TList InnerList { get => _innerList ?? (_innerList = _listFactory.Create(UniqueListBase<T, TList, TListFactory>.DefaultCapacity));
            set => _innerList = value;
        }

        public bool Quiet { get; set; }

        public T this[int index]
        {
            get => InnerList[index];
            // Writing the value already at that index is allowed. Otherwise the value must not
            // exist anywhere in the list, or an ArgumentException is thrown even when Quiet is
            // set.
            set
            {
                if (InnerList[index].Equals(value) || !Contains(value))
                {
                    InnerList[index] = value;
                }
                else
                {
                    throw new ArgumentException("item already exists in the list", nameof(index));
                }
            }
        }

        public int Count => InnerList.Count;

        public bool IsReadOnly => false;

        public IEqualityComparer<T> Comparer { get; set; }

        /// <summary>
        /// Capacity-only construction is never quiet, so duplicates throw.
        /// </summary>
        protected UniqueListBase(int capacity) : this(false, capacity)
        {
        }

        protected UniqueListBase(bool quiet = DefaultQuiet, int capacity = DefaultCapacity) : this((IEqualityComparer<T>)null, quiet, capacity)
        {
        }

        protected UniqueListBase(Func<T, T, bool> comparer, bool quiet = DefaultQuiet, int capacity = DefaultCapacity) : this(new EqualEqualityComparer<T>(comparer), quiet, capacity)
        {
        }

        protected UniqueListBase(IEqualityComparer<T> comparer, bool quiet = DefaultQuiet, int capacity = DefaultCapacity)
        {
            _listFactory = new TListFactory();
            InnerList = _listFactory.Create(capacity);
            Quiet = quiet;
            Comparer = comparer;
        }

        public bool Contains(T item)
        {
            return Comparer != null ? IndexOf(item) >= 0 : InnerList.Contains(item);
        }

        public int IndexOf(T item)
        {
            return Comparer != null ? _listFactory.FindIndex(InnerList, t => Comparer.Equals(t, item)) : InnerList.IndexOf(item);
        }

        /// <summary>
        /// Duplicates are ignored when Quiet is set and rejected with an ArgumentException
        /// otherwise. The same rule applies to Add and to each item of AddRange.
        /// </summary>
        public void Insert(int index, T item)
        {
            if (Contains(item))
            {
                if (Quiet)
                {
                    return;
                }

                throw new ArgumentException("item already exists in the list", nameof(item));
            }

            InnerList.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            InnerList.RemoveAt(index);
        }

        public void Add(T item)
        {
            if (Contains(item))
            {
                if (Quiet)
                {
                    return;
                }

                throw new ArgumentException("item already exists in the list", nameof(item));
            }

            InnerList.Add(item);
        }

        /// <summary>
        /// A null sequence is a no-op. Each item goes through Add, so with Quiet off a duplicate
        /// throws after the earlier items have already been added.
        /// </summary>
        public void AddRange(IEnumerable<T> items)
        {
            if (items == null)
            {
                return;
            }

            foreach (var item in items)
            {
                Add(item);
            }
        }

        public void Clear()
        {
            InnerList.Clear();
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            InnerList.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Finds the item with the same equality rule as Contains, so with a comparer set, the
        /// first item it considers equal is removed.
        /// </summary>
        public bool Remove(T item)
        {
            var index = IndexOf(item);

            if (index == -1)
            {
                return false;
            }

            InnerList.RemoveAt(index);
            return true;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return InnerList.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return InnerList.GetEnumerator();
        }

        /// <summary>
        /// Produces text such as "3 items: a, b, c".
        /// </summary>
        public override string ToString()
        {
            var s = new StringBuilder(Count + " items: ");

            for (var i = 0; i < _innerList.Count; i++)
            {
                var item = _innerList[i];

                if (i > 0)
                {
                    s.Append(", ");
                }

                s.Append(item.ToString());
            }

            return s.ToString();
        }
    }
}

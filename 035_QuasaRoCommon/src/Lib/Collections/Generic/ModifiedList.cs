/*
 * Wraps a List<T> behind IList<T> and sets a public IsModified flag whenever a call changes the
 * contents. Add, Insert, RemoveAt and the indexer setter always set it. Clear and Remove set it
 * only when something was actually removed. Reads, searches and enumeration leave it alone. No
 * member here resets it, so callers clear it through its setter after handling a change.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace QuasaRo.Common.Lib.Collections.Generic
{
    [Serializable]
    public class ModifiedList<T> : IList<T>
    {
        /// <summary>
        /// Starting capacity used by the parameterless constructor; it only sizes the backing list
        /// and does not limit growth.
        /// </summary>
        protected const int DefaultCapacity = 16;

        private readonly List<T> _items;

        public bool IsModified { get; set; }

        public int Count
        {
            get { return _items.Count; }
        }

        public bool IsReadOnly
        {
            get { return ((ICollection<T>)_items).IsReadOnly; }
        }

        public T this[int index]
        {
            get { return _items[index]; }
            set
            {
                // Assigning the value already stored still counts as a change, because no
                // comparison is made.
                _items[index] = value;
                IsModified = true;
            }
        }

        public ModifiedList()
            : this(DefaultCapacity)
        {
        }

        public ModifiedList(int capacity)
        {
            _items = new List<T>(capacity);
        }

        /// <summary>
        /// This is the backing List's enumerator, so changing the list while enumerating throws
        /// InvalidOperationException.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Add(T item)
        {
            _items.Add(item);
            IsModified = true;
        }

        public void Clear()
        {
            // Count is read before clearing so that clearing an already empty list leaves
            // IsModified as it was.
            var count = _items.Count;
            _items.Clear();

            if (count != 0)
            {
                IsModified = true;
            }
        }

        public bool Contains(T item)
        {
            return _items.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            _items.CopyTo(array, arrayIndex);
        }

        public bool Remove(T item)
        {
            bool success = _items.Remove(item);

            if (success)
            {
                IsModified = true;
            }

            return success;
        }

        public int IndexOf(T item)
        {
            return _items.IndexOf(item);
        }

        public void Insert(int index, T item)
        {
            _items.Insert(index, item);
            IsModified = true;
        }

        public void RemoveAt(int index)
        {
            _items.RemoveAt(index);
            IsModified = true;
        }

        public int FindIndex(Predicate<T> match)
        {
            return _items.FindIndex(match);
        }
    }
}

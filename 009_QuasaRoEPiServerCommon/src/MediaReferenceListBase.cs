/*
 * Provides an ordered list of media references with the same read-only and modified tracking as
 * MediaReferenceBase, but for the list as a whole. Every mutating member first checks read-only,
 * then marks the list modified, then changes the items. The list serializes to JSON with
 * MediaReferenceBase's settings. A string constructor builds it from such JSON. Clone and
 * CreateWritableClone copy items deeply through each item's Clone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Lib.Collections.Generic;
using Newtonsoft.Json;

namespace QuasaRo.EPiServer.Common
{
    public class MediaReferenceListBase<T> : IList<T>, IReadOnlyItem<MediaReferenceListBase<T>> , ICloneable where T : MediaReferenceBase, new()
    {
        public int Count
        {
            get { return _items.Count; }
        }

        public T this[int index]
        {
            get
            {
                return _items[index];
            }
            set
            {
                // The flag is set before the assignment, so the check happens first and nothing
                // changes on a read-only list.
                ThrowIfReadyOnly();
                _isModified = true;
                _items[index] = value;
            }
        }

        public bool IsReadOnly
        {
            get { return _isReadOnly; }
        }

        public bool IsModified
        {
            get { return _isModified; }
            set
            {
                ThrowIfReadyOnly();
                _isModified = value;
            }
        }

        private readonly List<T> _items;
        private bool _isReadOnly;
        private bool _isModified;
        

        public MediaReferenceListBase()
        {
            _items = new List<T>();
        }

        public MediaReferenceListBase(IEnumerable<T> items) : this()
        {
            if (items != null)
            {
                _items.AddRange(items);
            }
            // A list seeded with items counts as modified; a null or empty sequence leaves it
            // unmodified.
            if (Count > 0)
            {
                _isModified = true;
            }
        }

        public MediaReferenceListBase(string value, bool modified=false) : this()
        {
            ParseAndAdd(value);
            // Overrides the modified flag that the Adds in ParseAndAdd set, so loaded lists start
            // unmodified by default.
            _isModified = modified;
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public System.Collections.Generic.IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        public void Add(T item)
        {
            ThrowIfReadyOnly();
            _isModified = true;
            _items.Add(item);
        }

        public void Clear()
        {
            ThrowIfReadyOnly();
            _isModified = true;
            _items.Clear();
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
            ThrowIfReadyOnly();
            _isModified = true;
            return _items.Remove(item);
        }

        public int IndexOf(T item)
        {
            return _items.IndexOf(item);
        }

        public void Insert(int index, T item)
        {
            ThrowIfReadyOnly();
            _isModified = true;
            _items.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            ThrowIfReadyOnly();
            _isModified = true;
            _items.RemoveAt(index);
        }

        public override bool Equals(object obj)
        {
            // Unlike MediaReferenceBase, this accepts any subclass instance, and it compares items
            // in order using their own Equals; null items are compared safely.
            var other = obj as MediaReferenceListBase<T>;
            if (other == null)
            {
                return false;
            }
            if (Count != other.Count)
            {
                return false;
            }
            for (int i = 0; i < Count; i++)
            {
                if (!Equals(this[i], other[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            if (_items == null || _items.Count == 0)
            {
                return 0;
            }
            // XORs the item hashes, with 0 for null items. Item hashes are their ids, so ids 3 and
            // 5 give 6 whatever their order.
            return _items.Aggregate(0, (a, b) => a.GetHashCode()^(b == null ? 0 : b.GetHashCode()));
        }

        protected void ThrowIfReadyOnly()
        {
            if (IsReadOnly)
            {
                throw new NotSupportedException(string.Format("The {0} is read-only.", GetType().FullName));
            }
        }

        #region Implementation of IReadOnlyItem<out MediaReferenceListBase<T>>

        MediaReferenceListBase<T> IReadOnlyItem<MediaReferenceListBase<T>>.CreateWritableClone()
        {
            var cloned = Clone();
            cloned._isReadOnly = false;
            return cloned;
        }
        #endregion
        public void MakeReadOnly()
        {
            _isReadOnly = true;
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, MediaReferenceBase.MediaSerializerSettings);
        }

        private void ParseAndAdd(string value)
        {
            try
            {
                if (!string.IsNullOrEmpty(value))
                {
                    // Deserializes into the runtime list type, so Json.NET builds a second list
                    // through its Add. Those items are then copied into this one, and any failure
                    // is wrapped with the offending text.
                    var parsed = JsonConvert.DeserializeObject(value, GetType(), MediaReferenceBase.MediaSerializerSettings) as MediaReferenceListBase<T>;
                    if (parsed != null)
                    {
                        foreach (var item in parsed)
                        {
                            Add(item);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                throw new ApplicationException("Unable to parse the value " + value, exc);
            }
        }

        public MediaReferenceListBase<T> Clone()
        {
            var result = (MediaReferenceListBase<T>)Activator.CreateInstance(GetType());
            // Null items stay null; others are cloned through MediaReferenceBase.Clone, so the
            // clone shares no item objects.
            foreach (var item in _items.Select(item => item == null ?(MediaReferenceBase)null : item.Clone()))
            {
                result.Add((T)item);
            }
            // The flags are copied only after the Adds: Add would otherwise throw on a read-only
            // source and would always leave the clone marked modified.
            result._isModified = _isModified;
            result._isReadOnly = _isReadOnly;

            return result;
        }

        #region Implementation of ICloneable
        object ICloneable.Clone()
        {
            return Clone();
        }
        #endregion
    }
}

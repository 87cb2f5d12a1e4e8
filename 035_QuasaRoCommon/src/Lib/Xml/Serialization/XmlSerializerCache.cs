using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace QuasaRo.Common.Lib.Xml.Serialization
{
    /// <summary>
    /// The objects of one serialization run with their reference ids, so an object met again in
    /// the graph is written (and read back) as a reference. Ids count from 1 in the order objects
    /// are added.
    /// </summary>
    public class XmlSerializerCache : IDisposable
    {
        private readonly Dictionary<object, int> _ids = new Dictionary<object, int>(ReferenceComparer.Instance);
        private readonly List<object> _objects = new List<object>();

        public XmlSerializerCache(object startItem, bool forSerialization)
        {
            StartItem = startItem;
            ForSerialization = forSerialization;
        }

        /// <summary>
        /// The root object of the run; the run ends when it is done.
        /// </summary>
        public object StartItem { get; }

        public bool ForSerialization { get; }

        /// <summary>
        /// Adds an object read back in a deserialization run, under the next id.
        /// </summary>
        public void Add(object o)
        {
            _objects.Add(o);
            if (o != null && !_ids.ContainsKey(o))
                _ids.Add(o, _objects.Count);
        }

        /// <summary>
        /// The object with the id; an unknown id throws.
        /// </summary>
        public object GetObject(int id)
        {
            if (id < 1 || id > _objects.Count)
                throw new KeyNotFoundException("No object with reference id " + id + " in the serializer cache.");
            return _objects[id - 1];
        }

        /// <summary>
        /// Gives the id of o, adding it when new. Returns true when o was added now.
        /// </summary>
        public bool EnsureInCache(object o, out int id)
        {
            if (_ids.TryGetValue(o, out id))
                return false;
            Add(o);
            id = _objects.Count;
            return true;
        }

        public void Dispose()
        {
            _ids.Clear();
            _objects.Clear();
        }

        private class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();

            bool IEqualityComparer<object>.Equals(object x, object y) => ReferenceEquals(x, y);

            public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }
}

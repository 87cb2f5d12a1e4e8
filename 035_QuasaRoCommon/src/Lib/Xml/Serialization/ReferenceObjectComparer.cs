using System;
using System.Collections.Generic;
using System.Xml;

namespace QuasaRo.Common.Lib.Xml.Serialization
{
    /// <summary>
    /// Two objects are the same reference object when they are the same instance or when any of
    /// the added comparers says so.
    /// </summary>
    [Serializable]
    public class ReferenceObjectComparer : IReferenceObjectComparer
    {
        private readonly List<IReferenceObjectComparer> _comparers = new List<IReferenceObjectComparer>();

        public void Add(IReferenceObjectComparer comparer)
        {
            _comparers.Add(comparer);
        }

        public bool AreSameReferenceObject(object a, object b)
        {
            if (ReferenceEquals(a, b))
                return true;
            foreach (var comparer in _comparers)
            {
                if (comparer.AreSameReferenceObject(a, b))
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Two readers are the same reference object when both are XmlReaders reading the same
    /// document (same non-empty base URI) or are the same instance.
    /// </summary>
    [Serializable]
    public class XmlReaderReferenceObjectComparer : IReferenceObjectComparer
    {
        public bool AreSameReferenceObject(object a, object b)
        {
            var ra = a as XmlReader;
            var rb = b as XmlReader;
            if (ra == null || rb == null)
                return false;
            return ReferenceEquals(ra, rb) || !string.IsNullOrEmpty(ra.BaseURI) && ra.BaseURI == rb.BaseURI;
        }
    }
}

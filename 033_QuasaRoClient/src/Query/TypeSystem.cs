/*
 * Finds a sequence type's element type by searching it for an implemented IEnumerable<>, and falls
 * back to the type itself.
 */
using System;
using System.Collections.Generic;
namespace QuasaRo.Client.Query
{
    internal static class TypeSystem
    {
        internal static Type GetElementType(Type seqType)
        {
            Type ienum = FindIEnumerable(seqType);
            // Non-sequences come back unchanged, so int gives int and string gives string.
            if (ienum == null) return seqType;
            return ienum.GetGenericArguments()[0];
        }

        private static Type FindIEnumerable(Type seqType)
        {
            // String is excluded so that it is not treated as a sequence of char.
            if (seqType == null || seqType == typeof(string))
                return null;
            if (seqType.IsArray)
                return typeof(IEnumerable<>).MakeGenericType(seqType.GetElementType());
            if (seqType.IsGenericType)
            {
                // Each generic argument is tried in order. For Dictionary<K,V>, IEnumerable<K> and
                // IEnumerable<V> fail, and the interface search below then finds
                // IEnumerable<KeyValuePair<K,V>>.
                foreach (Type arg in seqType.GetGenericArguments())
                {
                    Type ienum = typeof(IEnumerable<>).MakeGenericType(arg);
                    if (ienum.IsAssignableFrom(seqType))
                    {
                        return ienum;
                    }
                }
            }
            Type[] ifaces = seqType.GetInterfaces();
            if (ifaces != null && ifaces.Length > 0)
            {
                foreach (Type iface in ifaces)
                {
                    Type ienum = FindIEnumerable(iface);
                    if (ienum != null) return ienum;
                }
            }
            // Base classes are searched last, and the search stops at object.
            if (seqType.BaseType != null && seqType.BaseType != typeof(object))
            {
                return FindIEnumerable(seqType.BaseType);
            }
            return null;
        }
    }
}

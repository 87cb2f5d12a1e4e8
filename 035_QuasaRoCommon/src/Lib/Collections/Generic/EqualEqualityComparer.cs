/*
 * Adapts a two-argument predicate into an IEqualityComparer, so a lambda can decide equality for
 * dictionaries, sets and LINQ operators.
 */
using System;
using System.Collections.Generic;

namespace QuasaRo.Common.Lib.Collections.Generic
{
    class EqualEqualityComparer<T> : IEqualityComparer<T>
    {
        private readonly Func<T, T, bool> _predicate;
        public EqualEqualityComparer(Func<T, T, bool> predicate)
        {
            _predicate = predicate;
        }

        public bool Equals(T x, T y)
        {
            return _predicate(x, y);
        }

        /// <summary>
        /// Hash codes come from the object itself, not from the predicate, so hash-based lookups
        /// consult the predicate only among items whose codes agree.
        /// </summary>
        public int GetHashCode(T obj)
        {
            return obj.GetHashCode();
        }
    }
}

/*
 * A Hashtable whose keys match only when they are the same object. It uses a shared comparer that
 * tests equality with the == operator on object references.
 */
using System;
using System.Collections;

namespace QuasaRo.Common.Lib.Collections
{
    [Serializable]
    public class ReferenceEqualsHashtable : Hashtable
    {
        private static readonly ReferenceEqualsEqualityComparer Comparer = new ReferenceEqualsEqualityComparer();

        public ReferenceEqualsHashtable()
            : base(Comparer)
        {

        }

        internal class ReferenceEqualsEqualityComparer : IEqualityComparer
        {
            bool IEqualityComparer.Equals(object x, object y)
            {
                return x == y;
            }

            /// <summary>
            /// Hash codes come from the key's own GetHashCode; objects with equal codes share a
            /// bucket but still count as different keys unless they are the same instance.
            /// </summary>
            int IEqualityComparer.GetHashCode(object obj)
            {
                if (obj == null)
                {
                    throw new ArgumentNullException("obj");
                }

                return obj.GetHashCode();
            }
        }
    }
}

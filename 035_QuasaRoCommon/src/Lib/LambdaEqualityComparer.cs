/*
 * Equality comparer built from delegates, which lets LINQ set operations such as Distinct compare
 * items by a computed integer key.
 */
#region

using System;
using System.Collections.Generic;

#endregion

namespace QuasaRo.Common.Lib
{
	public class LambdaEqualityComparer<T> : IEqualityComparer<T>
	{
		private readonly Func<T, T, bool> _comparer;
		private readonly Func<T, int> _hashMethod;

		/// <summary>
		/// Two items count as equal when their hashMethod results match, so any two items with the
		/// same hash are treated as duplicates.
		/// </summary>
		public LambdaEqualityComparer(Func<T, int> hashMethod)
			: this((a, b) => hashMethod(a) == hashMethod(b), hashMethod)
		{
		}

		public LambdaEqualityComparer(Func<T, T, bool> comparer, Func<T, int> hashMethod)
		{
			_comparer = comparer;
			_hashMethod = hashMethod;
		}

		#region IEqualityComparer<T> Members

		public bool Equals(T x, T y)
		{
			return _comparer(x, y);
		}

		public int GetHashCode(T obj)
		{
			return _hashMethod(obj);
		}

		#endregion
	}
}

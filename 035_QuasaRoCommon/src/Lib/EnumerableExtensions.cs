#region

using System;
using System.Collections.Generic;

#endregion

namespace QuasaRo.Common.Lib
{
	public static class EnumerableExtensions
	{
		/// <summary>
		/// Returns distinct elements from the input sequence using a specified hashMethod to get values for
		/// equality comparisons (instead of using a normal GetHashCode method.)
		/// </summary>
		public static IEnumerable<T> Distinct<T>(this IEnumerable<T> source, Func<T, int> hashMethod)
		{
			// Arguments are checked at call time, while the distinct pass itself runs lazily when
			// enumerated.
			if (source == null)
			{
				throw new ArgumentNullException(nameof(source));
			}

			if (hashMethod == null)
			{
				throw new ArgumentNullException(nameof(hashMethod));
			}

			return System.Linq.Enumerable.Distinct(source, new LambdaEqualityComparer<T>(hashMethod));
		}
	}
}

#region

using System;
using System.Collections.Generic;

#endregion

namespace QuasaRo.Common.Lib
{
	/// <summary>
	/// Constructs an IComparer based on a lambda method.
	/// </summary>
	/// <example>
	/// <code>
	/// IEnumerable<string> sortedList = list.OrderBy<string, string>(delegate(string x) { return x; }, new LambdaComparer<string>(
	/// 		delegate(string x, string y)
	/// 		{
	/// 			if (x == y)
	/// 			{
	/// 				return 0;
	/// 			}
	///
	/// 			if (x == null)
	/// 			{
	/// 				return 1;
	/// 			}
	///
	/// 			if (y == null)
	/// 			{
	/// 				return -1;
	/// 			}
	///
	/// 			return x.Length - y.Length;
	/// 		}));
	/// </code>
	/// </example>
	public class LambdaComparer<T> : IComparer<T>
	{
		private readonly Func<T, T, int> _comparer;

		/// <summary>
		/// The delegate must follow IComparer rules: zero for equal items, opposite signs when
		/// swapped, and transitive results. Sorting with an inconsistent comparison can give
		/// arbitrary order or throw.
		/// </summary>
		public LambdaComparer(Func<T, T, int> comparer)
		{
			_comparer = comparer;
		}

		public int Compare(T x, T y)
		{
			return _comparer(x, y);
		}
	}
}

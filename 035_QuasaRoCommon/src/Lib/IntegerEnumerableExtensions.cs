#region

using System;
using System.Collections.Generic;

#endregion

namespace QuasaRo.Common.Lib
{
	public static class IntegerEnumerableExtensions
	{
		/// <summary>
		/// Returns the first item not greater than val, scanning in order, or the last item if none
		/// qualifies. For [10, 5, 1] and val 7 the result is 5.
		/// </summary>
		public static int SelectLesserOrEqualItem(this IEnumerable<int> list, int val)
		{
			if (list == null)
			{
				throw new ArgumentNullException(nameof(list));
			}

			int? last = null;
			foreach (var item in list)
			{
				last = item;
				if (val >= item)
				{
					break;
				}
			}
			if (last == null)
			{
				throw new ArgumentException("list contains no items", nameof(list));
			}
			return last.Value;
		}
	}
}

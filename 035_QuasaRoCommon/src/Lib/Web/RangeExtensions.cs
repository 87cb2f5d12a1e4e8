/*
 * Checks a Range against a resource length. A range covering the whole resource becomes Range.All,
 * length 0 resolves to the remaining bytes, and a range that overruns throws
 * RangeNotSatisfiableException.
 */
using System;

namespace QuasaRo.Common.Lib.Web
{
	public static class RangeExtensions
	{
		public static Range ValidateRange(this Range r, long validLength)
		{
			long length = r.Length;
			long offset = r.Offset;

			if (r == Range.All)
				return r;

			if (offset == 0 && length == validLength)
				return Range.All;

			// For example, offset 100 in 1000 bytes gives length 900.
			if (length == 0)
				length = validLength - offset;

			if (length < 0 || offset + length > validLength)
				throw new RangeNotSatisfiableException(r.Offset, r.Length, validLength);

			return new Range(offset, length);
		}
	}
}

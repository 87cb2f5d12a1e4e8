/*
 * An HTTP byte range held as an offset and a length, parsed from a "bytes=" header value. Length 0
 * means through the end, so All (0,0) stands for the whole resource. Parse never throws:
 * unsupported or malformed input, including multiple ranges or numbers too large for long, is
 * traced as a warning and yields All.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace QuasaRo.Common.Lib.Web
{
	[Serializable]
	public struct Range
	{
		public static readonly Range All = new Range(0, 0);

		public readonly long Offset;
		public readonly long Length; // If 0 then up to the end of file

		public Range(long offset, long length)
		{
			this.Offset = offset;
			this.Length = length;
		}

		public static Range Parse(string range)
		{
			if (string.IsNullOrEmpty(range))
				return All;

			try
			{
				if (!range.StartsWith("bytes="))
					throw new ApplicationException("Only supports byte ranges");

				string rangeWithoutPrefix = range.Substring(6);

				// A suffix range keeps its count as a negative offset: bytes=-500 gives offset
				// -500, length 0.
				Match match = Regex.Match(rangeWithoutPrefix, @"^-(\d+)$");
				if (match.Success)
					return new Range(-long.Parse(match.Groups[1].Value), 0);

				match = Regex.Match(rangeWithoutPrefix, @"^(\d+)-$");
				if (match.Success)
					return new Range(long.Parse(match.Groups[1].Value), 0);

				// The end is inclusive: bytes=100-199 gives offset 100, length 100. An end before
				// the start yields a non-positive length.
				match = Regex.Match(rangeWithoutPrefix, @"^(\d+)-(\d+)$");
				if (match.Success)
				{
					long startIndex = long.Parse(match.Groups[1].Value);
					long endIndex = long.Parse(match.Groups[2].Value);
					return new Range(startIndex, endIndex - startIndex + 1);
				}

				throw new ApplicationException("Cannot parse byte range " + rangeWithoutPrefix + ". Multiple ranges are not supported.");
			}
			catch (Exception exception)
			{
				Trace.TraceWarning("Unrecognized range " + range + ". " + exception.Message);
				return All;
			}
		}

		public bool Equals(Range other)
		{
			return this.Offset == other.Offset && this.Length == other.Length;
		}

		public override bool Equals(object obj)
		{
			return obj != null && (obj is Range && Equals((Range)obj));
		}

		/// <summary>
		/// unchecked lets the multiplication wrap instead of throwing in a checked build.
		/// </summary>
		public override int GetHashCode()
		{
			return unchecked(this.Offset.GetHashCode() * 397) ^ this.Length.GetHashCode();
		}

		public static bool operator ==(Range left, Range right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(Range left, Range right)
		{
			return !left.Equals(right);
		}
	}
}

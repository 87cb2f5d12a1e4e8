/*
 * Matches a value against a wildcard pattern, where * stands for any run of characters, by turning
 * the pattern into an anchored regular expression.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace QuasaRo.Core.Lib
{
	/// <summary>
	/// Match string value with patter that support *
	/// </summary>
	public static class StringPatternUtil
	{
		public static bool IsMatch(string value, string pattern, bool caseInsensitive = true)
		{
			// A null or blank value or pattern never matches.
			if (string.IsNullOrWhiteSpace(value))
				return false;

			if (string.IsNullOrWhiteSpace(pattern))
				return false;

			// Literal parts are escaped and joined by .*, so "ab*cd" becomes ^ab.*cd$, matching
			// "abXcd" but not "xabcd"; a lone * matches any non-blank value.
			var parts = pattern.Split(new[] {"*"}, System.StringSplitOptions.RemoveEmptyEntries).ToList();
			parts = parts.Select(Regex.Escape).ToList();

			bool startsWithAster = pattern.StartsWith("*");
			bool endsWithAster = pattern.EndsWith("*");
			pattern = 
				(startsWithAster ? ".*" : "") +
				string.Join(".*", parts) +
				(endsWithAster ? ".*" : "");
			if (startsWithAster) pattern = ".*" + pattern;
			if (endsWithAster) pattern += ".*";

			var opt = RegexOptions.None;
			if (caseInsensitive) opt = RegexOptions.IgnoreCase;

			pattern = "^" + pattern + "$";
			var regEx = new Regex(pattern, opt);
			return regEx.IsMatch(value);
		}
	}
}

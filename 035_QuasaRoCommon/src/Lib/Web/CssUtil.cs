/*
 * Turns arbitrary text into a lowercase CSS identifier. Disallowed characters become hyphens, and
 * an underscore is prefixed before a leading digit or a leading hyphen followed by a hyphen or
 * digit.
 */
using System.Text.RegularExpressions;

namespace QuasaRo.Common.Lib.Web
{
	public static class CssUtil
	{
		public static string MakeCssIdentifier(string s)
		{
			if (string.IsNullOrWhiteSpace(s))
				return null;

			s = Regex.Replace(s, @"[^\da-z\u00a0-\uFFFF\-_]", "-", RegexOptions.IgnoreCase);

			if (Regex.IsMatch(s, @"^(?:\d|\-[\-\d])"))
				s = "_" + s;

			return s.ToLowerInvariant();
		}
	}
}

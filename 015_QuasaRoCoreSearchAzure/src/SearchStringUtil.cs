namespace QuasaRo.Core.Search.Azure
{
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;
	using System.Text.RegularExpressions;

	/// <summary>
	/// Rewrites the user's search text into the query syntax the search service is asked to use.
	/// </summary>
	public static class SearchStringUtil
	{
		/// <summary>
		/// Characters the full (Lucene) query syntax gives a meaning; '*' and '?' stay wildcards.
		/// </summary>
		private const string LuceneSpecialCharacters = "+-&|!(){}[]^\"~:\\/";

		/// <summary>
		/// Drops every ')' without an open '(' before it and every '(' never closed, so the
		/// query parses: "a) (b" gives "a b".
		/// </summary>
		public static string RemoveInvalidParenthesis(string search)
		{
			if (string.IsNullOrEmpty(search))
				return search;

			var drop = new HashSet<int>();
			var open = new Stack<int>();
			for (int i = 0; i < search.Length; i++)
			{
				if (search[i] == '(')
					open.Push(i);
				else if (search[i] == ')')
				{
					if (open.Count > 0)
						open.Pop();
					else
						drop.Add(i);
				}
			}
			foreach (var i in open)
				drop.Add(i);

			var result = new StringBuilder(search.Length);
			for (int i = 0; i < search.Length; i++)
			{
				if (!drop.Contains(i))
					result.Append(search[i]);
			}
			return result.ToString();
		}

		/// <summary>
		/// "-term" alone means "or not term" when any term may match; "+-term" makes the exclusion
		/// required: "boat -red" gives "boat +-red".
		/// </summary>
		public static string AddAndToNegativeSearchTerms(string search)
		{
			if (string.IsNullOrEmpty(search))
				return search;

			return Regex.Replace(search, @"(^|[\s(])-(?=[^\s-])", "$1+-");
		}

		/// <summary>
		/// The text is already in the full syntax; only unbalanced parentheses are dropped so the
		/// service can parse it.
		/// </summary>
		public static string BuildLuceneSearchString(string search)
		{
			return RemoveInvalidParenthesis(search);
		}

		/// <summary>
		/// Every word becomes a prefix search with the full syntax's special characters escaped:
		/// "red bo(at" gives "red* bo\(at*".
		/// </summary>
		public static string BuildWildcardSearchString(string search)
		{
			if (string.IsNullOrWhiteSpace(search))
				return search;

			var terms = search.Split(new[] { ' ', '\t', '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries)
				.Select(term =>
				{
					var escaped = new StringBuilder();
					foreach (var c in term)
					{
						if (LuceneSpecialCharacters.IndexOf(c) >= 0)
							escaped.Append('\\');
						escaped.Append(c);
					}
					if (!term.EndsWith("*"))
						escaped.Append('*');
					return escaped.ToString();
				});

			return string.Join(" ", terms);
		}
	}
}

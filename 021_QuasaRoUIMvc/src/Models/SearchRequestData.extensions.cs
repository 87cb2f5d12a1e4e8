/*
 * Normalises a search request's query text. A blank query becomes null, and an id:N token is moved
 * into MediaItemId while the rest stays as the query.
 */
using System;
using System.Text.RegularExpressions;

namespace QuasaRo.UI.Mvc.Models;

public static class SearchRequestDataExtensions
{
    public static void PreParseSearchQuery(this SearchRequestData srd)
    {
        var searchQuery = srd.SearchQuery;
        if (string.IsNullOrWhiteSpace(searchQuery))
        {
            srd.SearchQuery = null;
            return;
        }

        searchQuery = searchQuery.Trim();

        // Special case: ID search
        Match m = Regex.Match(searchQuery, @"\bid:\s*(?<id>\d+)\b\s*", RegexOptions.IgnoreCase);
        // Only the first id: token is taken, case-insensitively. "cat id: 42 dog" sets MediaItemId
        // to 42 and leaves "cat dog". An id too large for int fails TryParse, and the text stays
        // in the query.
        if (m.Success &&
            int.TryParse(m.Groups["id"].Value, out int id))
        {
            srd.MediaItemId = id;
            int index = m.Index;
            int endIndex = m.Index + m.Length;
            string firstPart = "";
            string trailingPart = "";
            if (index > 0)
            {
                firstPart = searchQuery.Substring(0, m.Index);
            }
            if (searchQuery.Length > endIndex)
            {
                trailingPart = searchQuery.Substring(endIndex);
            }

            searchQuery = firstPart + trailingPart;
        }

        // A query that was only an id token, such as "id:7", ends up null with MediaItemId set to
        // 7.
        if (string.IsNullOrWhiteSpace(searchQuery))
        {
            srd.SearchQuery = null;
            return;
        }

        srd.SearchQuery = searchQuery;
    }
}

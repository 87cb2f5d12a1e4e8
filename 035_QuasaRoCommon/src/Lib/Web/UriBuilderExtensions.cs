/*
 * Replaces one query parameter on a UriBuilder in place and returns the same builder. The current
 * query is parsed, the key is set, and each pair is URL-encoded again and joined with "&".
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Web;

namespace QuasaRo.Common.Lib.Web
{
	public static class UriBuilderExtensions
	{
		public static UriBuilder SetQueryParam(this UriBuilder uri, string key, string value)
		{
			NameValueCollection query = uri.ParseQuery();

			// Set replaces every existing value of the key, so the collection is never empty here
			// and Aggregate always has at least one item to join.
			query.Set(key, value);

			// cannot use HttpUtility.ParseQueryString().ToString() because of bug - http://stackoverflow.com/a/7239353/851817
			string queryStr = query.AsKeyValuePairs()
					.Select(pair => pair.Key == null
										? pair.Value
										: WebUtility.UrlEncode(pair.Key) + "=" + WebUtility.UrlEncode(pair.Value))
					.Aggregate((a, b) => a + "&" + b);

			uri.Query = queryStr;

			return uri;
		}

		/// <summary>
		/// Yields one pair per value, so a repeated key stays repeated. Bare query items without
		/// "=" arrive with a null key and are written back unencoded.
		/// </summary>
		private static IEnumerable<KeyValuePair<string, string>> AsKeyValuePairs(this NameValueCollection collection)
		{
			foreach (string key in collection.AllKeys)
			{
				foreach (string value in collection.GetValues(key))
				{
					yield return new KeyValuePair<string, string>(key, value);
				}
			}
		}

		private static NameValueCollection ParseQuery(this UriBuilder uri)
		{
			return HttpUtility.ParseQueryString(uri.Query);
		}
	}
}

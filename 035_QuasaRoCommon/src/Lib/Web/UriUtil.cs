/*
 * Helpers for URL and virtual path handling: rooting app-relative paths, comparing the origin of
 * two URIs, building service URIs and extracting query strings. Path and base-URI inputs are
 * normalised with this namespace's VirtualPathUtility.AppendTrailingSlash.
 */
using System;
using System.Collections.Specialized;
using System.Web;

namespace QuasaRo.Common.Lib.Web
{
	public static class UriUtil
	{
		/// <summary>
		/// For example, "~/images" with application path "/app" becomes "/app/images/". Input that
		/// is not a well-formed relative URI, such as an absolute URL, only gets a trailing slash.
		/// </summary>
		public static string FixRelativeApplicationUrlPath(string url, string appDomainAppVirtualPath)
		{
			string fixedPath = url ?? "";

			if (Uri.IsWellFormedUriString(fixedPath, UriKind.Relative))
			{
				if (fixedPath.StartsWith("~/"))
					fixedPath = fixedPath.Substring(2);

				if (String.IsNullOrEmpty(fixedPath) || !IsAbsoluteVirtualPath(fixedPath))
				{
					fixedPath = VirtualPathUtility.AppendTrailingSlash(appDomainAppVirtualPath) + fixedPath;
					if (!fixedPath.StartsWith("/"))
						fixedPath = "/" + fixedPath;
				}
			}

			return VirtualPathUtility.AppendTrailingSlash(fixedPath);
		}


		public static bool IsAbsoluteVirtualPath(string virtualPath)
		{
			if (string.IsNullOrWhiteSpace(virtualPath))
				return false;

			// ReSharper disable once PossibleNullReferenceException
			return virtualPath[0] == '/';
		}

		
		public static bool IsSameSchemeHostAndPort(Uri a, Uri b) 
		{
			if (a == null && b == null)
				return true;

			if (a == null || b == null)
				return false;

			if (!a.IsAbsoluteUri && !b.IsAbsoluteUri) 
				return true;

			if (!a.IsAbsoluteUri || !b.IsAbsoluteUri) 
				return false;

			// ReSharper disable once PossibleNullReferenceException
			if (a.Scheme != b.Scheme)
				return false;

			if (!string.Equals(a.Host, b.Host, StringComparison.CurrentCultureIgnoreCase))
				return false;

			// ReSharper disable once PossibleNullReferenceException
			if (a.Port != b.Port)
				return false;

			return true;
		}


		public static Uri GetServiceUri(string baseUri, string servicePath)
		{
			if (baseUri == null) 
				throw new ArgumentNullException(nameof(baseUri));

			if (servicePath == null) 
				throw new ArgumentNullException(nameof(servicePath));

			// ReSharper disable once AssignNullToNotNullAttribute
			return new Uri(new Uri(VirtualPathUtility.AppendTrailingSlash(baseUri)), servicePath);
		}


		public static NameValueCollection ParseQuery(Uri uri)
		{
			// ReSharper disable once ConditionalTernaryEqualBranch
			return ParseQuery(uri != null ? uri.ToUrl() : null);
		}


		/// <summary>
		/// Parses everything after the first "?". A missing or empty query gives an empty
		/// collection rather than null.
		/// </summary>
		public static NameValueCollection ParseQuery(string url)
		{
			if (string.IsNullOrEmpty(url))
				return new NameValueCollection();

			int questionMarkIndex = url.IndexOf('?');
			if (questionMarkIndex < 0)
				return new NameValueCollection();

			var query = url.Substring(questionMarkIndex + 1);
			return (query.Length > 0) ? HttpUtility.ParseQueryString(query) : new NameValueCollection();
		}
	}
}

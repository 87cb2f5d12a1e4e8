using System;
using System.Text.RegularExpressions;
using System.Web;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Core.Common.Data;
using VirtualPathUtility = System.Web.VirtualPathUtility;

namespace QuasaRo.Core.Util
{
	public static class MediaUrlUtil
	{
		/// <summary>
		/// Builds the address of a media file under contentUrl. isPublished null omits the "media/"
		/// or "publishedmedia/" segment; isDownload inserts "Download/" before the key.
		/// </summary>
		public static Uri CreateUrl(Uri contentUrl, string mediaKeyAndName, bool? isPublished = false, bool isDownload = false)
		{
			var ivPathKeyword = (isPublished == null)
				? ""
				: (isPublished.Value ? "publishedmedia" : "media") + "/";
			var keyAndNameFragment = (isDownload ? "Download/" : "") + UrlEncodeMediaKeyAndName(mediaKeyAndName);

			// Absolute base: the relative part resolves against it, so a base without a trailing
			// slash loses its last segment.
			if (contentUrl.IsAbsoluteUri)
				return new Uri(contentUrl, ivPathKeyword + keyAndNameFragment);

			// We have to jump through some hoops to support building protocol relative absolute URLs from VPP URLs containing nested ~/
			// which makes them technically relative as far as System.Uri is concerned. If we start with ~//host/path
			// then the protocol relative prefix is "eaten" by ~/ and we'll get "//host/path/some-path", which wouldn't be what we want.
			// We fix that situation here by matching the "//host/.." part in the URL and store it, then resolve everything else
			// (i.e. "/path" above), and then finally put the protocol relative host URL in the generated URL again.
			if (UriExtensions.ToUrl(contentUrl).StartsWith("//"))
			{
				var match = Regex.Match(UriExtensions.ToUrl(contentUrl), @"//(?<host>[^/\?\#]+)(?<path>/[^\?\#]*)?(?<query>\?[^\#]*)?(?<hash>\#.*)?");
				if (match.Success)
				{
					var host = match.Groups["host"].Value;
					var path = match.Groups["path"].Value;
					var query = match.Groups["query"].Value;
					var hash = match.Groups["hash"].Value;
					if (string.IsNullOrEmpty(path))
						path = "/";
					// Example: "//cdn.example/assets?x=1" with isPublished false gives
					// "//cdn.example/assets/media/key?x=1"; the query and hash stay after the new
					// path.
					return new Uri("//" + host + VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(path), ivPathKeyword + keyAndNameFragment) + query + hash, UriKind.Relative);
				}
			}
			
			// The trailing slash keeps the last segment of contentUrl when combining.
			return new Uri(VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash(UriExtensions.ToUrl(contentUrl)), ivPathKeyword + keyAndNameFragment), UriKind.Relative);
		}

		public static string EnsureSlashAtEnd(string url)
		{
			if (url == null) throw new ArgumentNullException("url");
			if (!url.EndsWith("/")) url += "/";
			return url;
		}

		public static string UrlEncodeMediaKeyAndName(string keyAndName)
		{
			// Apostrophes are dropped and spaces become underscores before the general
			// replacement. Example: "12/O'Neil photo.jpg" becomes "12/ONeil_photo.jpg".
			keyAndName = keyAndName.Replace("'", "").Replace(" ", "_");
			keyAndName = Regex.Replace(keyAndName, @"[^0-9A-Za-z/\.~_-]", "-", RegexOptions.Compiled);
			// Runs of replaced characters collapse into one dash, so "a&&b" becomes "a-b". Null
			// input throws on Replace.
			keyAndName = Regex.Replace(keyAndName, @"-+", "-", RegexOptions.Compiled);
			return keyAndName;
		}
	}
}

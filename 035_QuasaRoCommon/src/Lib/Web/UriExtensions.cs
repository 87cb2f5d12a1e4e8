using System;

namespace QuasaRo.Common.Lib.Web
{
	public static class UriExtensions
	{
		/// <summary>
		/// <para>
		/// Gets a string with the value of the uri.
		/// </para>
		/// <para>
		/// When the uri is absolute, the serialized uri with cannonical representation and all esacape sequences escaped according to RFC 2396 is returned (AbsoluteUri property).
		/// </para>
		/// <para>
		/// When the uri is relative, a string containing the relative path string originally passed to the Uri constructor is returned (OriginalString property).
		/// </para>
		/// </summary>
		/// <param name="uri">Uri that serializes to URL string form.</param>
		/// <returns>String representing the uri. Will return null if the uri is null.</returns>
		public static string ToUrl(this Uri uri)
		{
			if (uri == null)
				return null;

			if (uri.IsAbsoluteUri)
			{
				return uri.AbsoluteUri;
			}

			return uri.OriginalString;
		}
	}
}

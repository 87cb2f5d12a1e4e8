/*
 * Adds or removes a single trailing slash on a path string.
 */
namespace QuasaRo.Common.Lib.Web
{
	public static class VirtualPathUtility
	{
		public static string AppendTrailingSlash(string path)
		{
			if (path == null)
				return null;

			int len = path.Length;
			if (len == 0 || path[len - 1] == '/')
				return path;

			path += "/";
			return path;
		}

		/// <summary>
		/// A lone "/" is kept because removing it would leave nothing. Empty input returns null,
		/// whereas AppendTrailingSlash returns it unchanged.
		/// </summary>
		public static string RemoveTrailingSlash(string path)
		{
			if (string.IsNullOrEmpty(path))
				return null;

			// Return significant slashes

			int len = path.Length;
			if (len > 1 && path[len - 1] == '/')
				return path.Substring(0, len - 1);

			return path;
		}
	}
}

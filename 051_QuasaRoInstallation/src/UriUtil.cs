using System;

namespace QuasaRo.Installation
{
    /// <summary>
    /// URI helpers for the installer.
    /// </summary>
    public static class UriUtil
    {
        /// <summary>
        /// Parse a string representing an absolute URI.
        /// </summary>
        /// <param name="u">The string to parse.</param>
        /// <returns>The parsed URI, or null if the string could not be parsed as an absolute URI.</returns>
        public static Uri ParseUri(string u)
        {
            Uri uri;
            if(!Uri.TryCreate(u, UriKind.Absolute, out uri))
                return null;
            return uri;
        }
    }
}

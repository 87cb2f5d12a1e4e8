/*
 * Tests a file's full path against a simple wildcard pattern, ignoring case; a null or empty
 * pattern never matches.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace QuasaRo.Core.Storage.FolderStorage
{
    public static class FileInfoExtensions
    {
        public static bool Matches(this FileInfo fi, string pattern)
        {
            if ( string.IsNullOrEmpty(pattern))
                return false;
            // Only dots are escaped and '*' becomes '.*', so '*.jpg' turns into '.*\.jpg'. The
            // match is unanchored and can hit anywhere in the full path.
            pattern = pattern.Replace(".", "\\.").Replace("*", ".*");
            return Regex.IsMatch(fi.FullName, pattern, RegexOptions.IgnoreCase);
        }
    }
}

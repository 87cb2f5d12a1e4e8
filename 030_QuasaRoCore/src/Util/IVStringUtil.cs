/*
 * Sanitizes strings for file names and for restricted identifiers with regex replacements.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace QuasaRo.Core.Util
{
    public static class IVStringUtil
    {
        private static string _illegalFilenameCharPattern;

        /// <summary>
        /// Built once on first use: a character class of the platform's invalid file name
        /// characters plus ', $, ; and backslash. MakeValidFileName replaces each of them singly
        /// with "_".
        /// </summary>
        private static string IllegalFilenameCharPattern =>
            _illegalFilenameCharPattern ?? (_illegalFilenameCharPattern = "[" + Regex.Escape(new string(Path.GetInvalidFileNameChars()) + "'$;\\") + "]");

        public static string MakeValidFileName(string filename)
        {
            if (string.IsNullOrEmpty(filename))
                return filename;

            return Regex.Replace(filename, IllegalFilenameCharPattern, "_", RegexOptions.Compiled);
        }

        public static string MakeRestrictedString(string arg)
        {
            if (string.IsNullOrEmpty(arg))
                return arg;

            // Example: "a b!!c" becomes "a_b!!c", then "a_b--c", then "a_b-c" once runs of hyphens
            // collapse.
            arg = arg.Replace(" ", "_");
            arg = Regex.Replace(arg, "[^0-9A-Za-z~_-]", "-", RegexOptions.Compiled);
            return Regex.Replace(arg, "-+", "-", RegexOptions.Compiled);
        }
    }
}

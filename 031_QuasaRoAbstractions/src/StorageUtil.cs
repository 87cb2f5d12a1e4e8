using System;
using System.Text.RegularExpressions;

namespace QuasaRo.Abstractions
{
    /// <summary>
    /// Blob container names: 3 to 63 characters of lowercase letters, digits and single hyphens,
    /// starting and ending with a letter or digit.
    /// </summary>
    public static class StorageUtil
    {
        private const int MinContainerNameLength = 3;
        private const int MaxContainerNameLength = 63;

        private static readonly Regex ValidContainerName = new Regex("^[a-z0-9](?:[a-z0-9]|-(?=[a-z0-9]))*$", RegexOptions.Compiled);

        public static bool IsValidContainerName(string containerName)
        {
            return containerName != null
                   && containerName.Length >= MinContainerNameLength
                   && containerName.Length <= MaxContainerNameLength
                   && ValidContainerName.IsMatch(containerName);
        }

        /// <summary>
        /// Throws ArgumentException when the name is not a valid container name.
        /// </summary>
        public static void ValidateContainerName(string containerName)
        {
            if (!IsValidContainerName(containerName))
            {
                throw new ArgumentException($"'{containerName}' is not a valid container name: use 3-63 lowercase letters, digits and single hyphens, starting and ending with a letter or digit", nameof(containerName));
            }
        }

        /// <summary>
        /// Makes a valid container name: lowercase, other characters become hyphens, runs of
        /// hyphens become one, hyphens at the ends are dropped, short names are padded with zeros
        /// and long ones cut to 63 characters.
        /// </summary>
        public static string FixContainerName(string name)
        {
            var fixedName = Regex.Replace((name ?? string.Empty).ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
            if (fixedName.Length > MaxContainerNameLength)
            {
                fixedName = fixedName.Substring(0, MaxContainerNameLength).TrimEnd('-');
            }
            return fixedName.PadRight(MinContainerNameLength, '0');
        }
    }
}

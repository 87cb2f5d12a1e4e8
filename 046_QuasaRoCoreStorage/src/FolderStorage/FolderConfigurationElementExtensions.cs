/*
 * Turns an absolute file path into a path relative to a configured folder, and finds the stored
 * media reference whose own relative path equals it. FindMatch calls GetLocalPath on the file. It
 * then scans the references in order, comparing each GetStorageRelativePath result
 * case-insensitively under the current culture. It returns the first hit, or null when none
 * matches or the sequence is empty.
 */
using QuasaRo.Core.Common.DbEntities;
using System.Collections.Generic;
using System.IO;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Storage.Data;

namespace QuasaRo.Core.Storage.FolderStorage
{
    public static class FolderConfigurationElementExtensions
    {
        public static string GetLocalPath(this FolderConfigurationElement folderConfig, string file)
        {
            // Only the length of folderConfig.Path is used, so the file must start with that path.
            // With Path 'C:\media', the file 'C:\media\a\b.png' gives 'a\b.png'. A file shorter
            // than Path makes Substring throw.
            return file.Substring(folderConfig.Path.Length).TrimStart('/', '\\');
        }

        public static DbMediaContentReference FindMatch(this FolderConfigurationElement config,
            IEnumerable<DbMediaContentReference> currentReferences, string file)
        {
            string localPath = GetLocalPath(config, file);
            DbMediaContentReference dbReference = null;

            foreach (var reference in currentReferences )
            {
                string storageRelativePath = reference.GetStorageRelativePath();
                // The strings are compared as they are, so 'a/b.png' and 'a\b.png' count as
                // different paths.
                if (!string.Equals(storageRelativePath, localPath, System.StringComparison.CurrentCultureIgnoreCase))
                    continue;
                dbReference = reference;
                break;
            }
            return dbReference;
        }

        /// <summary>
        /// The reference's path inside its folder: the stored value's RelativePath, or
        /// MediaStorageValue combined with Name when the value does not parse.
        /// </summary>
        public static string GetStorageRelativePath(this DbMediaContentReference reference)
        {
            var storageData = StorageData.Parse(reference.MediaStorageValue);
            return storageData != null 
                ? storageData.RelativePath 
                : Path.Combine(reference.MediaStorageValue, reference.Name);
        }
    }
}

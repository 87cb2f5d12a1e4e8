/*
 * Loads the folderStorage configuration section once, in the static constructor, and exposes its
 * folder elements as a shared list. If the section or its folder collection is missing, a warning
 * is logged and Folders stays empty, not null.
 */
using System.Collections.Generic;
using System.Configuration;
using QuasaRo.Core.Common.Logging;

namespace QuasaRo.Core.Storage.FolderStorage
{
    public static class FolderStorageConfigurationHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FolderStorageConfigurationHelper));

        public static readonly List<FolderConfigurationElement> Folders = new List<FolderConfigurationElement>();

        static FolderStorageConfigurationHelper()
        {
            var config = ConfigurationManager.GetSection("folderStorage") as FolderStorageConfigurationSection;
            if (config == null)
            {
                Log.Warn("No configuration section folderStorage was found.");
                return;
            }

            if (config.Folders == null)
            {
                Log.Warn("No configuration folders where found.");
                return;
            }

            foreach (FolderConfigurationElement folder in config.Folders)
            {
                Folders.Add(folder);
            }
        }
    }
}

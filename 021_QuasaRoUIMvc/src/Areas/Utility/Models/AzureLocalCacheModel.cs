/*
 * Carries the local content cache state for the settings page: whether it is enabled, its folder,
 * its size limit and usage, drive free space, and the cache volume's total and free bytes.
 */
using System;
using System.Web;
using QuasaRo.UI.Mvc.ModelBinders;

namespace QuasaRo.UI.Mvc.Areas.Utility.Models
{
    public class AzureLocalCacheModel
    {
        public bool Enabled { get; set; }

        public string CacheFolder { get; set; }

        public long CacheSizeLimit { get; set; }

        public FreeSpaceModel FreeSpace { get; set; }

        public long CacheUsed { get; set; }

        /// <summary>
        /// Marked CLSCompliant(false) because ulong is not a CLS type.
        /// </summary>
        [CLSCompliant(false)]
        public ulong CacheFolderTotalSpace { get; set; }

        [CLSCompliant(false)]
        public ulong CacheFolderFreeSpace { get; set; }
    }

}

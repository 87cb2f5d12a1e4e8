using System;
using System.IO;
using System.Linq;
using QuasaRo.Abstractions;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Configuration;

namespace QuasaRo.Core.Azure
{
    /// <summary>
    /// Copies of blob content on this node's disk, one file per media content reference id in the
    /// folder of the app setting iv:azureLocalCacheFolder. It is on when that folder and the size
    /// limit iv:azureLocalCacheSizeLimit are set; the least recently read files make room for new
    /// ones.
    /// </summary>
    public class LocalContentCache
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LocalContentCache));
        private static LocalContentCache _instance;
        private readonly object _sync = new object();

        /// <summary>
        /// Built from the application settings on first use; set to null to rebuild it after the
        /// settings changed.
        /// </summary>
        public static LocalContentCache Instance
        {
            get { return _instance ?? (_instance = new LocalContentCache(ApplicationSettings.Instance.AzureLocalCacheFolder, ApplicationSettings.Instance.AzureLocalCacheSizeLimit)); }
            set { _instance = value; }
        }

        public LocalContentCache(string cacheFolder, long cacheSizeLimit)
        {
            CacheFolder = string.IsNullOrWhiteSpace(cacheFolder) ? null : new DirectoryInfo(cacheFolder);
            CacheSizeLimit = cacheSizeLimit;
        }

        public bool Enabled => CacheFolder != null && CacheSizeLimit > 0;

        public DirectoryInfo CacheFolder { get; }

        public long CacheSizeLimit { get; }

        public long UsedSize => Enabled && Directory.Exists(CacheFolder.FullName) ? CacheFolder.GetFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0L;

        /// <summary>
        /// Folder of uploads still being received, kept until they become media content.
        /// </summary>
        internal string UploadFolder => Path.Combine(CacheFolder.FullName, "uploads");

        public void GetCacheFolderFreeSpace(out long total, out long free)
        {
            total = 0;
            free = 0;
            if (CacheFolder == null)
            {
                return;
            }
            var drive = new DriveInfo(Path.GetPathRoot(CacheFolder.FullName));
            total = drive.TotalSize;
            free = drive.AvailableFreeSpace;
        }

        private string GetPath(string mediaContentReferenceId) => Path.Combine(CacheFolder.FullName, mediaContentReferenceId);

        /// <summary>
        /// The cached content of the reference from offset (length 0: to the end), or null when it
        /// is not cached.
        /// </summary>
        public IMediaContentSource GetContentSource(DbMediaContentReference reference, long offset, long length)
        {
            if (!Enabled || string.IsNullOrEmpty(reference?.MediaContentReferenceId))
            {
                return null;
            }
            var file = new FileInfo(GetPath(reference.MediaContentReferenceId));
            if (!file.Exists)
            {
                return null;
            }
            file.LastAccessTimeUtc = DateTime.UtcNow;
            return new FileStreamMediaContentSource(file.FullName, offset, length) { Name = reference.Name };
        }

        /// <summary>
        /// Writes the content of a reference into the cache; false when the cache is off or the
        /// writing failed.
        /// </summary>
        public bool Add(string mediaContentReferenceId, Action<Stream> write)
        {
            if (!Enabled)
            {
                return false;
            }
            Directory.CreateDirectory(CacheFolder.FullName);
            var temp = GetPath(mediaContentReferenceId) + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = File.Create(temp))
                {
                    write(stream);
                }
                return AddFile(mediaContentReferenceId, temp);
            }
            catch (Exception ex)
            {
                Log.Warn($"Could not cache content {mediaContentReferenceId}: {ex.Message}");
                File.Delete(temp);
                return false;
            }
        }

        /// <summary>
        /// Moves a finished file into the cache as the content of a reference, first removing the
        /// least recently read files while the cache would grow past its limit.
        /// </summary>
        public bool AddFile(string mediaContentReferenceId, string path)
        {
            var size = new FileInfo(path).Length;
            if (!Enabled || size > CacheSizeLimit)
            {
                File.Delete(path);
                return false;
            }
            lock (_sync)
            {
                var target = GetPath(mediaContentReferenceId);
                File.Delete(target);
                var used = UsedSize - size;
                foreach (var file in CacheFolder.GetFiles().Where(f => !f.Name.EndsWith(".tmp")).OrderBy(f => f.LastAccessTimeUtc))
                {
                    if (used + size <= CacheSizeLimit)
                    {
                        break;
                    }
                    used -= file.Length;
                    file.Delete();
                }
                File.Move(path, target);
                return true;
            }
        }

        /// <summary>
        /// Removes the cached content whose reference ids match the pattern (* and ? wildcards).
        /// </summary>
        public void RemoveAllMatchingItems(string searchPattern)
        {
            if (!Enabled || !CacheFolder.Exists)
            {
                return;
            }
            lock (_sync)
            {
                foreach (var file in CacheFolder.GetFiles(searchPattern))
                {
                    file.Delete();
                }
            }
        }
    }
}

/*
 * Decides whether a locally cached list is stale by comparing its version stamp with a remote one.
 * NeedsReload checks the base version. IsDirty calls NeedsReload first and then compares the
 * Updated times. When the remote stamp cannot be read, LocalCacheDirtyOnError uses only the age of
 * LocalCacheUpdated, which is left out of JSON.
 */
using System;
using Newtonsoft.Json;

namespace QuasaRo.Core.DataAccess
{
    [Serializable]
    class ListCacheStatus
    {
        /// <summary>
        /// Static, so it is shared by every instance. A negative value turns off the error-time
        /// timeout.
        /// </summary>
        public static int LocalCacheTimeoutSeconds = 120;
        public uint BaseVersion { get; set; }
        public DateTime? Updated { get; set; }

        public bool IsDirty(ListCacheStatus remoteStatus)
        {
            if (NeedsReload(remoteStatus))
                return true;

            if (!Updated.HasValue)
                return true;

            // A remote stamp without a time cannot prove the local copy stale, so the local copy
            // is kept.
            if (remoteStatus == null || !remoteStatus.Updated.HasValue)
                return false;

            // With local Updated 10:00:00, a remote 09:59 or 10:00 gives false and a remote
            // 10:00:01 gives true.
            if (remoteStatus.Updated.HasValue && Updated.HasValue
                && remoteStatus.Updated.Value <= Updated.Value)
                return false;
            return true;
        }

        public bool NeedsReload(ListCacheStatus remoteStatus)
        {
            if (BaseVersion == 0 || !Updated.HasValue)
                return true;
            // A null remote makes the lifted comparison false, so only a strictly higher remote
            // version forces a reload.
            if (remoteStatus?.BaseVersion > BaseVersion)
                return true;
            return false;
        }

        public override string ToString()
        {
            return $"{{BaseVersion:'{BaseVersion}', Updated:'{Updated?.ToString("yyyy-MM-dd HH:mm:ss.fff") ?? "null"}'}}";
        }

        [JsonIgnore]
        public DateTime LocalCacheUpdated { get; set; } = DateTime.UtcNow;


        /// <summary>
        /// When accessing the list status table in an error state (e.g. the database is not responding)
        /// return true if local cache times out.
        /// </summary>
        public bool LocalCacheDirtyOnError()
        {
            // If LocalCacheTimeout is negative, never
            if (LocalCacheTimeoutSeconds < 0)
                return false;
            return (DateTime.UtcNow.Subtract(LocalCacheUpdated).TotalSeconds >
                    LocalCacheTimeoutSeconds);
        }
    }
}

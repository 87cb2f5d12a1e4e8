/*
 * Deletes the files in a directory whose UTC creation time is earlier than a deadline, optionally
 * narrowed by a search pattern. An optional predicate can veto a deletion by returning a non-empty
 * reason, which is logged as a warning and leaves that file in place. Cancellation is checked
 * before each file, so an interrupted run leaves the rest untouched.
 */
using System.IO;
using System.Linq;
using QuasaRo.Abstractions;
using QuasaRo.Core.Common.Logging;

namespace QuasaRo.Core.Windows
{
    public static class DirectoryUtil
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(DirectoryUtil));

        public static void CleanUpDirectory(ICancellationToken cancellationToken, DirectoryInfo dir, string searchPattern, System.DateTime deadline, System.Func<FileInfo, string> predicate = null)
        {
            // A missing directory counts as nothing to clean rather than an error.
            if (!dir.Exists)
            {
                return;
            }

            System.Collections.Generic.IEnumerable<FileInfo> files = (string.IsNullOrEmpty(searchPattern)
                                                      ? dir.GetFiles()
                                                      : dir.GetFiles(searchPattern));

            // The Exists check skips files removed since GetFiles listed them, and CreationTimeUtc
            // is compared directly, so the deadline is read as a UTC instant.
            foreach (var file in files.Where(file => file.Exists && file.CreationTimeUtc < deadline))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (predicate != null)
                {
                    string reason = predicate(file);
                    if (!string.IsNullOrEmpty(reason))
                    {
                        Log.Warn(reason);
                        continue;
                    }
                }
                Log.Debug("Deleting file: " + file.FullName);
                file.Delete();
            }
        }
    }
}

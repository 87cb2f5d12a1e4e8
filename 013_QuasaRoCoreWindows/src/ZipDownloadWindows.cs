/*
 * Builds, serves and expires zip archives of media content in a configured archive folder.
 * MakeArchive writes a new archive named from a generated key and returns the key. ReadArchive
 * reopens the archive for that key and exposes a byte range of it as a streamed source.
 * RemoveItemsAsync deletes archives older than a deadline. All three derive names through
 * ZipDownloadHelper, so the key, the file name and the cleanup pattern stay consistent.
 */
using System.Collections.Generic;
using System.IO;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.IO;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.Lib.IO;
using QuasaRo.Core.Platform;
using Ionic.Zip;
using System;

namespace QuasaRo.Core.Windows
{
    public class ZipDownloadWindows : IZipDownload
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(ZipDownloadWindows));

        internal static string GetArchivePath(bool ensureExists = true)
        {
            return IOUtil.GetFolderPath(CoreConfigurationSection.Instance.ZipArchiveFolder, ensureExists);
        }

        public async System.Threading.Tasks.Task RemoveItemsAsync(System.DateTime deadline, ICancellationToken cancellationToken)
        {
            await System.Threading.Tasks.Task.Run(() =>
            {
                var directory = new DirectoryInfo(GetArchivePath());
                Log.Info("CleanUpZipFiles: " + directory.FullName);
                // The prefix pattern limits cleanup to archive files; other files in the folder
                // are left alone.
                DirectoryUtil.CleanUpDirectory(cancellationToken, directory, ZipDownloadHelper.ArchivePrefix + "*.zip", deadline);
            });
        }

        public string MakeArchive(IList<MediaContentReference> references, int mediaFormatId)
        {
            var directory = new DirectoryInfo(GetArchivePath());
            var key = ZipDownloadHelper.MakeZipKey();
            var file = new FileInfo(Path.Combine(directory.FullName, ZipDownloadHelper.MakeZipArchiveName(key)));

            // The source streams are only read when zip.Save runs, so they stay open until then
            // and are closed in the finally block whether or not saving succeeds.
            var streamsToClose = new List<Stream>();
            try
            {
                using (ZipFile zip = new ZipFile(file.FullName))
                {
                    ZipDownloadHelper.EnumerateContent(references, mediaFormatId, (content, filename) =>
                    {
                        var stream = content.ContentSource.GetStream();
                        streamsToClose.Add(stream);
                        zip.AddEntry(filename, stream);
                    });
                    zip.Save();
                }
            }
            finally
            {
                streamsToClose.ForEach(c => c.Close());
            }

            // Callers receive only the key; ReadArchive turns it back into the file name.
            return key;
        }

        public IMediaContentSource ReadArchive(string key, Range range)
        {
            var archiveFile = new FileInfo(Path.Combine(GetArchivePath(), ZipDownloadHelper.MakeZipArchiveName(key)));
            if (!archiveFile.Exists)
            {
                throw new FileNotFoundException("The archive with key " + key + " don't exist on disc.");
            }

            // A length of zero means the rest of the file: with a total of 1000 and an offset of
            // 200, the length becomes 800.
            var offset = range.Offset;
            var length = range.Length;
            var stream = archiveFile.OpenRead();
            var totalLength = stream.Length;

            // Set Length to descried span
            if (length == 0)
            {
                length = totalLength - offset;
            }

            // Detect miss-match with file
            if (length < 0 || offset + length > totalLength)
            {
                throw new EndOfStreamException("Cannot read past end of content: " +
                    "TotalLength: " + totalLength +
                    ", Offset:" + offset +
                    ", Length:" + length +
                    ", filename: " + archiveFile.FullName);
            }

            // The opened file stream is not closed here; it is handed to the PartialStream inside
            // the returned source, which also reports the full size and start offset for range
            // replies.
            return new StreamedMediaContentSource(new PartialStream(stream, offset, length))
            {
                Name = archiveFile.Name,
                TotalLength = totalLength,
                Offset = offset
            };
        }
    }
}

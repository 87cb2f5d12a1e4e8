/*
 * Fills in missing content hashes for media versions, ten at a time. Run takes a named distributed
 * lock, waiting up to ten seconds, so only one instance processes at a time. RunJob then
 * repeatedly queries versions without a hash, reads each one's original-format content from its
 * media storage, hashes it through CalculateContentHash and stores the resulting content hash id
 * on the version. Items that cannot be read are logged and keep no hash. A guard ends the loop
 * when a page brings nothing new and nothing succeeded.
 */
using System;
using System.IO;

using QuasaRo.Abstractions;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Scheduler;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Util;

using JetBrains.Annotations;

namespace QuasaRo.Core.Service.Jobs
{
    [UsedImplicitly]
    public class ContentHashJob : IScheduledJob2, IDisposable
    {

        public void Dispose()
        {
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(ContentHashJob));

        /// <summary>
        /// A lock timeout is treated as normal contention and logged at debug level, while other
        /// lock failures are logged as warnings. In both cases the job returns without processing
        /// anything.
        /// </summary>
        public void Run(ICancellationToken cancellationToken)
        {
            IDistributedLockFactory distributedLockFactory = IVObjectFactory.GetInstance<IDistributedLockFactory>();
            try
            {
                // The lock is released when the using block ends, including when RunJob throws or
                // is cancelled.
                using (distributedLockFactory.AcquireLock("ContentHashJob", TimeSpan.FromSeconds(10)))
                {
                    RunJob(cancellationToken);
                }
            }
            catch (DistributedLockTimeoutException ex)
            {
                Log.Debug("Timeout waiting for lock. Another instance of the job is already running", ex);
                return;
            }
            catch (DistributedLockException ex)
            {
                Log.Warn("Cannot aquire lock.", ex);
                return;
            }
        }

        private void RunJob(ICancellationToken cancellationToken)
        {
            Log.Debug("Starting to process files");

            // Cursor passed to the repository query. It is set to each item's MediaItemId as the
            // item is visited, whether or not hashing succeeds.
            int lastMediaItemId = 0;

            IMediaVersionRepository repo = IVObjectFactory.GetInstance<IMediaVersionRepository>();
            IMediaFormatService mediaFormatService = IVObjectFactory.GetInstance<IMediaFormatService>();
            IMediaContentRepository mediaContentRepository = IVObjectFactory.GetInstance<IMediaContentRepository>();
            IMediaStorageService mediaStorageService = IVObjectFactory.GetInstance<IMediaStorageService>();
            int lastCount = 0;
            bool doneSomething = false;

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var items = repo.FindItemsWithoutContentHash(lastMediaItemId, 10);
                if (items.Count == 0)
                {
                    Log.Debug("All items processed");
                    return;
                }

                // Example: a page of 10 in which some items succeed sets doneSomething. If the
                // next page also has 10 and every item fails, doneSomething stays false, and a
                // third page of 10 stops the job here. The first page never matches, because
                // lastCount starts at 0.
                if (items.Count == lastCount && !doneSomething)
                {
                    Log.Debug("No new files where detected since last iteration and all files failed on last iteration, aborting job");
                    return; //Avoid starvation
                }
                lastCount = items.Count;
                doneSomething = false;

                foreach (var item in items)
                {
                    try
                    {
                        Log.Debug($"Checking media {item.MediaItemId}");
                        lastMediaItemId = item.MediaItemId;

                        // Only the original format is hashed. Items without an original reference,
                        // without a storage type, or with an unknown storage are skipped and keep
                        // no hash.
                        DbMediaContentReference original = mediaContentRepository.GetMediaContentReferenceRaw(item.Id, mediaFormatService.OriginalFormat.Id);

                        if (original == null)
                        {
                            Log.Warn($"Original Content not found FormatId:{mediaFormatService.OriginalFormat.Id}");
                            continue;
                        }

                        if (!original.MediaStorageTypeId.HasValue)
                        {
                            Log.Debug("Original content not stored");
                            continue;
                        }

                        IMediaStorage storage = mediaStorageService.GetMediaStorage(original.MediaStorageTypeId.Value);

                        if (storage == null)
                        {
                            Log.Warn($"Media Storage of type id {original.MediaStorageTypeId.Value} was not found");
                            continue;
                        }

                        // Read as a local stream; content that is not binary yields null from the
                        // as-cast and is skipped.
                        BinaryHttpMediaContent orignalHttpContent = storage.ReadMediaContent(original, MediaContentRequestParameters.LocalStream) as BinaryHttpMediaContent;

                        if (orignalHttpContent == null)
                        {
                            Log.Debug("Orignal content " + original.MediaContentReferenceId + " is no binary content, cannot calculate Hash");
                            continue;
                        }
                        int contentHashId = CalculateContentHash(orignalHttpContent.ContentSource);

                        repo.Update(item.Id, dmv => dmv.ContentHashId = contentHashId);
                        // Checked after the update, so a cancelled run stops only once the current
                        // item's hash has been saved.
                        cancellationToken.ThrowIfCancellationRequested();

                        doneSomething = true;
                    }
                    catch (Exception ex)
                    {
                        // A failure for one item is logged and the loop moves on, so one bad item
                        // does not stop the page; that item keeps no hash.
                        Log.Error($"Failed to Calculate content hash for item: {item.Id}", ex);
                    }
                }
            }
        }


        /// <summary>
        /// Hashes the whole stream and maps the pair of length and hash to a content hash id
        /// through EnsureContentHash; the caller stores that id on the version. The length is read
        /// from the source before the stream is opened.
        /// </summary>
        internal static int CalculateContentHash(IMediaContentSource contentSource)
        {
            long length = contentSource.Length;
            string hash;
            using (Stream stream = contentSource.GetStream())
            {
                hash = HashUtil.CalculateHash(stream);
            }

            int contentHashId = IVObjectFactory.GetInstance<IContentHashRepository>().EnsureContentHash(length, hash);

            Log.Verbose("ContentHash calculated: ContentSource:" + contentSource.GetType().Name + " Length: " + length + " HashId:" + contentHashId);
            return contentHashId;
        }
    }
}

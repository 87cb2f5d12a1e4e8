/*
 * Scheduled job that takes media versions awaiting storage, analyses their uploaded original
 * content, hands it to the content service for storage and then removes the upload. Run takes a
 * distributed lock named by JobId and calls RunJob, which repeats ProcessPendingMedia with growing
 * sleeps until a pass needs no retry. ProcessPendingMedia queries pending versions in batches,
 * remembers the ids it has seen so each version is handled once per pass, and for each calls
 * AnalyzeNonAnalyzedMedia and then StoreContentForAnalysedMedia. Both helpers reload the version
 * and recheck its state under a per-reference lock, so a worker that waited on the lock sees the
 * other's result and stops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuasaRo.Abstractions;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.Configuration;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Scheduler;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Jobs;

namespace QuasaRo.Core.Service.Jobs
{
    /// <summary>
    /// Job that process all uploaded media, analyses it and stores its content
    /// </summary>
    [ScheduledJob(Id = JobId)]
    public class StoreMediaJob : ScheduledJob2Base
    {
        /// <summary>
        /// Services and repositories are resolved once in the constructor; IUpload and
        /// IDistributedLockFactory are instead resolved from IVObjectFactory on each use.
        /// </summary>
        private readonly IMediaService _mediaService;
        private readonly IMediaVersionService _mediaVersionService;
        private readonly IMediaContentService _mediaContentService;
        private readonly IMediaVersionRepository _mediaVersionRepository;
        private readonly IMediaContentRepository _mediaContentRepository;
        private readonly IApplicationInstanceCache _applicationInstanceCache;

        /// <summary>
        /// Serves both as the scheduled job id and as the name of the distributed lock taken in
        /// Run.
        /// </summary>
        public const string JobId = "StoreMediaJob";

        /// <summary>
        /// When true, RunJob returns at once without touching any media.
        /// </summary>
        public bool JobIsDisabled { get; set; }

        /// <summary>
        /// To allow test
        /// </summary>
        internal bool RetryProcessing { get; set; }

        /// <summary>
        /// Caps how many times RunJob repeats a pass that returned false; passes that throw are
        /// limited separately by retryDelay.
        /// </summary>
        private const int MaxNoOfRetries = 25;
        /// <summary>
        /// Counts passes that returned false within one RunJob call; reset to zero at its start and
        /// added to every wait, so waits grow by one second per incomplete pass.
        /// </summary>
        private int _noOfRetries;

        /// <summary>
        /// Static, so setting it disables every instance of the job in the process; checked
        /// together with JobIsDisabled in RunJob.
        /// </summary>
        public static bool DisableJob { get; set; }

        private static readonly ILog Log = LogManager.GetLogger(typeof(StoreMediaJob));

        public StoreMediaJob()
        {
            // Only read here, so a changed setting affects instances created afterwards.
            JobIsDisabled = CoreConfigurationSection.Instance.GetAppSettingAsBool("FileWatcherJob_Disabled");
            var coreServiceFactory = IVObjectFactory.GetInstance<ICoreServiceFactory>();
            _mediaService = coreServiceFactory.GetService<IMediaService>();
            _mediaContentService = coreServiceFactory.GetService<IMediaContentService>();
            _mediaVersionService = coreServiceFactory.GetService<IMediaVersionService>();
            _mediaVersionRepository = IVObjectFactory.GetInstance<IMediaVersionRepository>();
            _mediaContentRepository = IVObjectFactory.GetInstance<IMediaContentRepository>();
            _applicationInstanceCache = IVObjectFactory.GetInstance<IApplicationInstanceCache>();
        }

        /// <summary>
        /// Wraps RunJob in a distributed lock so overlapping runs skip instead of processing the
        /// same versions; lock failures are only logged and never rethrown, while any other
        /// exception from RunJob, such as one from ThrowIfCancellationRequested, reaches the
        /// caller.
        /// </summary>
        public override void Run(ICancellationToken cancellationToken)
        {
            var distributedLockFactory = IVObjectFactory.GetInstance<IDistributedLockFactory>();

            try
            {
                // Waits up to 10 seconds for the lock; a timeout means another run holds it and is
                // logged at debug level only.
                using (distributedLockFactory.AcquireLock(JobId, TimeSpan.FromSeconds(10)))
                {
                    RunJob(cancellationToken);
                }
            }
            catch (DistributedLockTimeoutException ex)
            {
                Log.Debug("Timeout waiting for lock. Another instance of the job is already running", ex);
            }
            catch (DistributedLockException ex)
            {
                Log.Warn("Cannot acquire lock.", ex);
            }
        }

        /// <summary>
        /// Loops over ProcessPendingMedia until a pass needs no retry. A pass returning false is
        /// retried up to MaxNoOfRetries times; a pass throwing ProcessPendingMediaException is
        /// retried while retryDelay stays positive, which allows four retries in a row, because
        /// each incomplete pass restores retryDelay to its maximum.
        /// </summary>
        internal virtual void RunJob(ICancellationToken cancellationToken)
        {
            if (JobIsDisabled || DisableJob)
            {
                Log.Debug("Store Media job is disabled by configuration");
                return;
            }

            Log.Debug("Starting to process files");

            // if we end up here something weird happens. Either we cant get to database or we cant talk to the underlying storage. The later we dont want to retry for ever
            const int maxRetryDelay = 4;
            // Counted down by each failing pass; in the wait formula a lower value means a longer
            // sleep.
            var retryDelay = maxRetryDelay;
            _noOfRetries = 0;

            do
            {
                cancellationToken.ThrowIfCancellationRequested();

                // RetryProcessing is not reset before the loop, so if it is already true on entry
                // the first pass also waits, for 1 s.
                if (RetryProcessing)
                {
                    // Wait in seconds is (maxRetryDelay + 1 - retryDelay) + _noOfRetries, at least
                    // 1. After an incomplete pass retryDelay is 4, so with _noOfRetries 1 the wait
                    // is 1 + 1 = 2 s, growing to 26 s at the 25th retry. After failing passes with
                    // no incomplete ones, retryDelay is 3, 2, 1 and 0, giving waits of 2, 3, 4 and
                    // 5 s.
                    var neededWait = maxRetryDelay + 1 - retryDelay;
                    neededWait += _noOfRetries;
                    neededWait = Math.Max(1, neededWait); // but we always need to wait at least one second
                    Log.Debug($"Wait {neededWait} s to see if we can process some more");
                    System.Threading.Thread.Sleep(neededWait * 1000);
                }

                // Cleared before each pass so the loop ends unless this pass explicitly asks for
                // another one.
                RetryProcessing = false;
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    var allProcessed = ProcessPendingMedia(cancellationToken);
                    if (!allProcessed)
                    {
                        // Restoring retryDelay here also brings the next wait back to 1 +
                        // _noOfRetries seconds.
                        retryDelay = maxRetryDelay;
                        _noOfRetries++;
                        // Allows 25 retries: the 26th incomplete pass makes _noOfRetries 26, the
                        // loop ends and the remaining versions stay pending.
                        if (_noOfRetries > MaxNoOfRetries)
                        {
                            Log.Warn($"Unable to Store remaining media in {MaxNoOfRetries} retries. Aborting.");
                            RetryProcessing = false;
                        }
                        else
                        {
                            Log.Debug("Processing was not completed, need to retry");
                            RetryProcessing = true;
                        }
                    }
                }
                catch (ProcessPendingMediaException mex)
                {
                    Log.Error("Error processing pending media", mex);
                    // Post-decrement: values 4, 3, 2 and 1 each allow a retry and leave 3, 2, 1
                    // and 0; at 0 the test fails, RetryProcessing stays false and the loop ends.
                    if (retryDelay-- > 0)
                    {
                        RetryProcessing = true;
                    }
                }

            } while (RetryProcessing);

            Log.Debug("All processing done, no more to do");
        }
        
        /// <summary>
        /// Process media uploaded, in a queued state and not yet stored
        /// </summary>
        /// <returns>
        /// True if all has been processed, false if we need to retry for further processing.
        /// Expections should be considered fatal for the file processor (i.e. failed to read in the database)
        /// </returns>
        internal virtual bool ProcessPendingMedia(ICancellationToken cancellationToken)
        {
            Log.Debug("ProcessPendingMedia");
            // allProcessed turns false when analysis fails or a version is not yet analysed,
            // asking RunJob for another pass; hasErrors records an exception from any single
            // version, which is logged and only turned into ProcessPendingMediaException after
            // every queued version has been tried, so one bad version does not stop the rest.
            bool allProcessed = true;
            var hasErrors = false;

            // processing holds the current batch; processed keeps every id queued during this call
            // so versions the query keeps returning, such as failed ones, are not retried in the
            // same pass and the loop can end.
            var processing = new Queue<DbMediaVersion>();
            var processed = new List<int>();
            while (true)
            {
                if (processing.Count == 0)
                {
                    // The repository is queried again only when the batch is empty, so versions
                    // that became pending meanwhile are picked up by the next query.
                    var dbMediaVersions = _mediaVersionRepository.FindByState(new FindByStateRequest
                    {
                        State = MediaItemStates.OriginalContentStored,
                        Value = MediaItemStates.CreatedInCore,
                    });

                    var added = 0;
                    if (dbMediaVersions != null && dbMediaVersions.Any())
                    {
                        foreach (var v in dbMediaVersions)
                        {
                            // Example: the first query returns ids 5 and 7, both queued; the next
                            // returns 7 and 9, and only 9 is queued; a query returning only 7
                            // queues nothing and the loop breaks at the check below.
                            if (processed.Contains(v.Id))
                            {
                                continue;
                            }
                            added++;
                            processed.Add(v.Id);
                            processing.Enqueue(v);
                        }
                    }

                    if (processing.Count == 0)
                    {
                        Log.Debug("No more uploaded files found to process.");
                        break;
                    }

                    // Reached only when the query returned a new id, so dbMediaVersions is not
                    // null here; its count includes ids already seen.
                    Log.Debug($"Found {dbMediaVersions.Count} versions, not stored. Queuing {added} of the items that has not yet been processed...");
                }
                
                var mediaVersion = processing.Dequeue();
                
                // Deleted versions are dropped without any state change; their id is already in
                // processed, so they are not queued again in this call.
                if (mediaVersion.Deleted)
                {
                    Log.Debug($"Media version {mediaVersion.Id} is marked for delete. Ignoring upload");
                    continue;
                }

                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // Only the content reference of the application's original format is
                    // processed.
                    var logicalOriginalFormat = _applicationInstanceCache.OriginalFormat;
                    var reference = _mediaContentRepository.GetMediaContentReferenceRaw(mediaVersion.Id, logicalOriginalFormat.Id);
                    // A missing reference is skipped without clearing allProcessed, so it causes
                    // no retry.
                    if (reference == null)
                    {
                        Log.Debug($"Original media content reference for version {mediaVersion.Id} (format {logicalOriginalFormat.Id} was not found. Can it be marked for delete");
                        continue;
                    }

                    // An empty storage value cannot yield an UploadContentId, so the version is
                    // warned about and skipped without a retry.
                    if (string.IsNullOrEmpty(reference.MediaStorageValue))
                    {
                        LogWarningProcessingMedia(reference, "MediaStorageValue is null or empty");
                        continue;
                    }

                    UploadContentId uploadContentId;
                    try
                    {
                        uploadContentId = new UploadContentId(reference.MediaStorageValue);
                    }
                    catch (UploadContentIdMissingException)
                    {
                        // Possible if an online checkIn failed it sets the version to None but without media state.
                        if (reference.MediaStorageTypeId == null)
                        {
                            // Rethrown only when the reference has no storage type; the outer
                            // catch then logs it and sets hasErrors.
                            throw;
                        }

                        // With a storage type already set, the version is only given the
                        // OriginalContentStored state and its upload is not processed.
                        _mediaVersionService.AddState(reference.VersionId, MediaItemStates.OriginalContentStored);
                        continue;
                    }
                    var uploads = IVObjectFactory.GetInstance<IUpload>();
                    Log.Debug($"Processing upload content {uploadContentId}");

                    /*
                     *  - Skip the ones that aren't handled in the local storage
                     */
                    
                    if (!uploads.Exists(uploadContentId))
                    {
                        // Reloaded because its state may have changed since the batch query; this
                        // also replaces the local used by the log in the catch block.
                        mediaVersion = _mediaVersionRepository.Get(reference.VersionId, false);
                        if (mediaVersion.IsStored())
                        {
                            Log.Debug($"MediaVersion {reference.VersionId} has already been stored");
                        }
                        else if (reference.MediaStorageTypeId == null)
                        {
                            LogWarningProcessingMedia(reference, $"Upload content {uploadContentId} does not exist. Version state {mediaVersion.State}, storageTypeId {reference.MediaStorageTypeId?.ToString() ?? "null"}");
                            // An upload that is gone while no storage has been assigned leaves
                            // nothing to store, so the whole media item is deleted and deleted
                            // content cleaned up.
                            _mediaService.DeleteMediaItem(mediaVersion.MediaItemId);
                            _mediaContentService.CleanUpDeletedContent();
                        }
                        else
                        {
                            // Storing content is done in a notification plugin
                            Log.Warn($"MediaContent version {reference.VersionId} {reference.MediaContentReferenceId} has already a storage {reference.MediaStorageTypeId} but not marked as stored; Version State: {mediaVersion.State}");
                        }

                        continue; // job is done in another storage
                    }

                    // Analysis must succeed before storage; a false result only marks the pass
                    // incomplete and moves on, leaving this version for RunJob's next pass.
                    if (!AnalyzeNonAnalyzedMedia(reference, uploadContentId))
                    {
                        allProcessed = false;
                        continue;
                    }

                    // Returns false only when the version is not yet analysed; its exceptions
                    // reach the catch below and set hasErrors.
                    if (!StoreContentForAnalysedMedia(reference, uploadContentId))
                    {
                        allProcessed = false;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(
                        $"Error processing reference MediaVersion:{mediaVersion.Id}, formatId:{_applicationInstanceCache.OriginalFormat.Id}", ex);
                    hasErrors = true;
                }
            }

            if (hasErrors)
            {
                // Thrown only after the whole queue is drained; it takes precedence over
                // allProcessed, so RunJob handles the pass with its retryDelay budget instead of
                // MaxNoOfRetries.
                throw new ProcessPendingMediaException("Failed to process all pending media exceptions");
            }

            return allProcessed;
        }

        /// <summary>
        /// Writes the reference as VersionId:MediaFormatId(MediaContentReferenceId) ahead of the
        /// message, at warn level.
        /// </summary>
        private static void LogWarningProcessingMedia(DbMediaContentReference r, string message)
        {
            Log.Warn($"Incorrect content reference {r.VersionId}:{r.MediaFormatId}({r.MediaContentReferenceId}). {message}");
        }

        /// <summary>
        /// Returns true when the version is already analysed or analysis completes, and false on
        /// any exception, including a lock timeout or a missing upload, which RunJob treats as work
        /// to retry. Sets reference.MediaVersion to the freshly loaded version as a side effect.
        /// </summary>
        internal virtual bool AnalyzeNonAnalyzedMedia(DbMediaContentReference reference, UploadContentId uploadContentId)
        {
            try
            {
                // This first check runs without the lock, so already analysed versions never take
                // it.
                reference.MediaVersion = _mediaVersionRepository.Get(reference.VersionId, false);

                if (reference.MediaVersion.IsAnalysed())
                {
                    return true;
                }

                var distributedLockFactory = IVObjectFactory.GetInstance<IDistributedLockFactory>();
                var uploads = IVObjectFactory.GetInstance<IUpload>();
                // Locked per content reference for up to 5 seconds, and the version is reloaded
                // inside, so a worker that waited sees a finished analysis and returns true.
                using (distributedLockFactory.AcquireLock(reference.MediaContentReferenceId, TimeSpan.FromSeconds(5)))
                {
                    reference.MediaVersion = _mediaVersionRepository.Get(reference.VersionId, false);

                    // still not analyzed?
                    if (reference.MediaVersion.IsAnalysed())
                    {
                        return true;
                    }

                    /*
                         *  - Lets analyze the file
                         */

                    if (!uploads.Exists(uploadContentId))
                    {
                        // The upload is checked again under the lock since it may have been
                        // removed after the caller's check; the exception is caught below and
                        // yields false.
                        throw new FileNotFoundException($"Could not find uploaded file with id {uploadContentId}");
                    }

                    // The content object carries only the reference's content type and name; the
                    // upload itself is passed separately through uploads and uploadContentId.
                    var content = new BinaryHttpMediaContent()
                    {
                        ContentType = reference.ContentType,
                        Name = reference.Name
                    };

                    _mediaContentService.AnalyzeAndUpdateUploadedMedia(reference, uploads, uploadContentId, content);

                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Unable to analyze uploaded media", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns false only when the version is not yet analysed, and true once it is stored, by
        /// this call or earlier. Unlike analysis, any exception, including a lock timeout, is
        /// logged and rethrown, so ProcessPendingMedia counts it as an error.
        /// </summary>
        internal virtual bool StoreContentForAnalysedMedia(DbMediaContentReference reference, UploadContentId uploadContentId)
        {
            try
            {
                var mediaVersionTest = _mediaVersionRepository.Get(reference.VersionId, false);

                Log.Debug($"Checking version {reference.VersionId}. State {mediaVersionTest.State}");
                
                if (!mediaVersionTest.IsAnalysed())
                {
                    Log.Debug("File is not ready to be processed, need to retry that");
                    return false;
                }

                var distributedLockFactory = IVObjectFactory.GetInstance<IDistributedLockFactory>();
                var uploads = IVObjectFactory.GetInstance<IUpload>();
                // Same per-reference lock key as analysis, so storing cannot overlap an analysis
                // of the same content; the reloaded version decides whether storing is still
                // needed.
                using (distributedLockFactory.AcquireLock(reference.MediaContentReferenceId, TimeSpan.FromSeconds(5)))
                {
                    mediaVersionTest = _mediaVersionRepository.Get(reference.VersionId, false);

                    /*
                        * - Store the file and delete the file from disk
                        */

                    if (mediaVersionTest.IsStored())
                    {
                        return true;
                    }

                    // The read stream is wrapped for StoreContent and disposed when this block
                    // ends, before the upload can be deleted.
                    using (var content = uploads.Read(uploadContentId, reference.MediaContentReferenceId,
                        null, MediaContentRequestFormat.All))
                    {
                        var mediaContent = new BinaryHttpMediaContent(reference, content);

                        _mediaContentService.StoreContent(reference, mediaContent);
                    }

                    // The upload's handle type flags decide the follow-up: VersionHasStorage means
                    // no state is added here, UploadDeleteHandled means the upload is not deleted
                    // here. Both steps run only after StoreContent returns, so a failed store
                    // leaves the state unchanged and the upload in place for another pass.
                    var storageUploadHandleType = uploads.GetStorageUploadHandleType(uploadContentId);
                    if (!BitUtil.IsSet((int)storageUploadHandleType, (int)StorageUploadHandleTypes.VersionHasStorage))
                    {
                        _mediaVersionService.AddState(mediaVersionTest.Id, MediaItemStates.OriginalContentStored);
                    }

                    try
                    {
                        if (BitUtil.IsSet((int)storageUploadHandleType, (int)StorageUploadHandleTypes.UploadDeleteHandled))
                        {
                            Log.Debug($"Not removing uploaded content {uploadContentId} since it should be removed by it's storage plugin.");
                        }
                        else
                        {
                            uploads.Delete(uploadContentId);
                            Log.Debug($"File stored and deleted: uploadId:{uploadContentId}");
                        }
                    }
                    catch (UnauthorizedAccessException ue)
                    {
                        // A delete refused for access rights is only warned about and the method
                        // still returns true, since the content is already stored; any other
                        // delete exception is rethrown by the outer catch.
                        Log.Warn($"Cannot delete uploaded content {uploadContentId}, will continue anyway. {ue.Message}", ue);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Unable to StoreContentForAnalyzedMedia for ref " + reference.MediaContentReferenceId, ex);
                throw;
            }
        }
    }
}

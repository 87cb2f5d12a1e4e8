/*
 * Reprocesses media content references that are flagged for regeneration. Run takes a distributed
 * lock named by JobId. RunJob then fetches all flagged references, calls RegenerateMedia for each
 * and clears the flag whatever the outcome, repeating until a fetch returns none. RegenerateMedia
 * re-analyzes metadata from the version's original content once per version per batch, caching the
 * media item id. It then invalidates the conversion and clears media information for the
 * reference's format.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Scheduler;
using QuasaRo.Core.DataAccess.Repositories;

namespace QuasaRo.Core.Service.Jobs
{
    [ScheduledJob(Id = JobId)]
    public class RegenerateMediaJob : IScheduledJob2, IDisposable
    {
        private readonly int _originalFormatId;
        private readonly IMediaContentRepository _mediaContentRepository;
        private readonly QuasaRo.Core.Common.Services.IMediaStorageService _mediaStorageService;
        private readonly QuasaRo.Core.Common.Services.IMetadataService _metadataService;
        private readonly QuasaRo.Core.Common.Services.IMediaConversionService _mediaConversionService;
        private readonly IMediaVersionRepository _mediaVersionRepository;
        public const string JobId = "RegenerateMediaJob";

        private static readonly ILog Log = LogManager.GetLogger(typeof (RegenerateMediaJob));

        /// <summary>
        /// Dependencies and the original format id are resolved once, when the job is constructed,
        /// and stay fixed for the lifetime of the instance.
        /// </summary>
        public RegenerateMediaJob()
        {
            var mediaFormatService = IVObjectFactory.GetInstance<QuasaRo.Core.Common.Services.IMediaFormatService>();
            _originalFormatId = mediaFormatService.OriginalFormat.Id;
            _mediaContentRepository = IVObjectFactory.GetInstance<IMediaContentRepository>();
            _mediaStorageService = IVObjectFactory.GetInstance<QuasaRo.Core.Common.Services.IMediaStorageService>();
            _metadataService = IVObjectFactory.GetInstance<QuasaRo.Core.Common.Services.IMetadataService>();
            _mediaConversionService = IVObjectFactory.GetInstance<QuasaRo.Core.Common.Services.IMediaConversionService>();
            _mediaVersionRepository = IVObjectFactory.GetInstance<IMediaVersionRepository>();
        }

        public void Dispose()
        {
            //nothing
        }

        /// <summary>
        /// Waits up to 10 seconds for the lock. A timeout is logged at debug level, other lock
        /// failures as warnings, and errors from RunJob propagate.
        /// </summary>
        public void Run(ICancellationToken cancellationToken)
        {
            var lockFactory = IVObjectFactory.GetInstance<IDistributedLockFactory>();
            try
            {
                //we can acuire the lock instantly if we already have it (and its a reentrant lock)
                using (lockFactory.AcquireLock(JobId, TimeSpan.FromSeconds(10)))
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

        private void RunJob(ICancellationToken cancellationToken)
        {
            Log.Debug("Starting to process media content references");
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Each pass takes every flagged reference, and the loop ends only when a fetch
                // returns none, so clearing the flag below is what lets it finish.
                var mediaContentReferences = _mediaContentRepository.GetAllContentReferencesMarkedForRegeneration();
                if (mediaContentReferences.Count == 0)
                {
                    Log.Debug("All items processed");
                    return;
                }

                // Maps version id to media item id. It is rebuilt for each fetched batch, so
                // metadata is analyzed at most once per version within a batch.
                var mediaVariantIdToMediaItemId = new Dictionary<int, int>();
                foreach (var mediaContentReference in mediaContentReferences)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Errors are logged per reference, so one failure does not stop the rest of
                    // the batch.
                    try
                    {
                        RegenerateMedia(mediaContentReference, mediaVariantIdToMediaItemId);


                    }
                    catch (System.Exception ex)
                    {
                        Log.Error("Failed to regenerate media for item: " + mediaContentReference.MediaContentReferenceId, ex);
                    }

                    try
                    {
                        // The flag is cleared even when regeneration failed, so a failing
                        // reference is not fetched again. If clearing itself fails, the reference
                        // stays flagged.
                        _mediaContentRepository.UpdateReference(mediaContentReference.MediaContentReferenceId, d =>
                        {
                            d.RegenerateMedia = false;
                        });
                    }
                    catch (System.Exception ex)
                    {
                        Log.Error("Unable to mark media content as regenerated: " + mediaContentReference.MediaContentReferenceId, ex);
                    }
                }
            }
        }

        /// <summary>
        /// Each missing piece returns early without error, checked in order: the original-format
        /// reference for the version, its storage type, then the storage itself.
        /// </summary>
        private void RegenerateMedia(MediaContentBase dbMcr, IDictionary<int, int> mediaVariantIdToMediaItemId)
        {
            Log.Debug($"Trying to regenerate media for {dbMcr.MediaContentReferenceId}/{dbMcr.Name}, version {dbMcr.VersionId}");

            var mediaContentReference = _mediaContentRepository.GetMediaContentReferenceRaw(dbMcr.VersionId, _originalFormatId);
            if (mediaContentReference == null)
            {
                Log.Warn($"Original Content not found FormatId:{_originalFormatId}");
                return;
            }

            if (mediaContentReference.MediaStorageTypeId == null)
            {
                Log.Debug("Original content not stored");
                return;
            }

            var storage = _mediaStorageService.GetMediaStorage(mediaContentReference.MediaStorageTypeId.Value);
            if (storage == null)
            {
                Log.Warn($"Media Storage of type id {mediaContentReference.MediaStorageTypeId.Value} was not found");
                return;
            }


            // Example: two flagged references of version 42 arrive in one batch, formats A and B.
            // The first reads the original, analyzes metadata and caches 42 with its media item
            // id. The second reuses that id without reading storage.
            int mediaItemId;
            // try get existing media item from cache
            if (mediaVariantIdToMediaItemId.ContainsKey(dbMcr.VersionId))
            {
                mediaItemId = mediaVariantIdToMediaItemId[dbMcr.VersionId];
            }
            else // not found, add to cache
            {
                var mediaVariant = _mediaVersionRepository.Get(dbMcr.VersionId, false);
                var content = storage.ReadMediaContent(mediaContentReference, MediaContentRequestParameters.LocalStream) as BinaryHttpMediaContent;
                // A non-binary original returns before anything is cached, so the next reference
                // of the same version tries the read again.
                if (content == null)
                {
                    Log.Debug("Original content " + mediaContentReference.MediaContentReferenceId + " is no binary content, cannot analyze metadata");
                    return;
                }

                //If the video is marked as deleted, no metadata should be extracted
                if (!mediaVariant.Deleted)
                {
                    //analyze and save metadata
                    using (var bc = content)
                    {
                        _metadataService.AnalyzeAndSaveMetadata(mediaVariant, bc);
                    }
                }
                else
                {
                    // Content of a deleted version is disposed without analysis, but its media
                    // item id is still cached and its conversions are still cleared below.
                    content.Dispose();
                }

                mediaItemId = mediaVariant.MediaItemId;
                // Keyed by the loaded variant's Id, which the lookup above compares with
                // dbMcr.VersionId.
                mediaVariantIdToMediaItemId.Add(mediaVariant.Id, mediaItemId);
            }


            //Regenerates the whole conversion chain for a certain media variant
            if (dbMcr.MediaFormatId != _originalFormatId)
            {
                // Only non-original formats are invalidated, while media information is cleared
                // for the reference's format in both cases.
                _mediaConversionService.InvalidateConversion(mediaItemId, new List<int>() { dbMcr.MediaFormatId });
            }

            _mediaConversionService.ClearMediaInformation(mediaItemId, new List<int>() { dbMcr.MediaFormatId });
        }
    }
}

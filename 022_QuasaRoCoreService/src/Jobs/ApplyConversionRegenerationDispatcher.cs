/*
 * Marks media content references for regeneration when an asset's metadata changes and the
 * reference's media format carries an export metadata effect. The dispatcher keeps an in-memory
 * list of format ids whose Data text contains "ExportMetadataEffect". The list is loaded from the
 * format repository at construction and kept current by cache hub events. A MetadataBuilt event
 * enqueues an ApplyConversionRegeneration operation and triggers the queued-operations job. When
 * that operation is handled, each distinct version id from the modified cache arguments is
 * scanned, and matching references get RegenerateMedia set and saved.
 */
using JsonConverter = QuasaRo.Common.Serialization.JsonConverter;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Data;
using QuasaRo.Common.Serialization;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.DataAccess.Repositories;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuasaRo.Core.Service.Jobs
{
    public class ApplyConversionRegenerationDispatcher : IQueueDispatcher
    {
        private IMediaContentRepository _mediaContentRepository;
        /// <summary>
        /// Resolved from the object factory on first access and kept in the backing field for later
        /// calls.
        /// </summary>
        private IMediaContentRepository MediaContentRepository =>
            _mediaContentRepository ?? (_mediaContentRepository = IVObjectFactory.GetInstance<IMediaContentRepository>());

        private IMediaFormatRepository _mediaFormatRepository;
        private IMediaFormatRepository MediaFormatRepository =>
            _mediaFormatRepository ?? (_mediaFormatRepository = IVObjectFactory.GetInstance<IMediaFormatRepository>());

        /// <summary>
        /// Ids of formats whose Data contains ExportMetadataEffect; this list alone decides which
        /// references a scan flags, and cache events edit it in place.
        /// </summary>
        private List<int> _mediaFormatsWithExportMetadataEffect;

        private static readonly ILog Log = LogManager.GetLogger(typeof(ApplyConversionRegenerationDispatcher));

        public ApplyConversionRegenerationDispatcher()
        {
            // Loading runs before subscribing, so the list exists when the first event reaches the
            // handler, which dereferences it without a null check.
            UpdateMediaFormatsWithExportMetadataEffect();
            CacheEventHub.Instance.Trigger += InstanceOnTrigger;
        }

        private void InstanceOnTrigger(object sender, CacheEventArgs e)
        {
            switch (e.EventType)
            {
                case CacheEventType.MediaFormatMediaContentCacheItemUpdated:
                    var mediaFormat = (DbMediaFormat) e.Argument;
                    // Uses the same substring test as the initial load, so an edited format joins
                    // or leaves the list on the same terms.
                    if (mediaFormat.Data.Contains("ExportMetadataEffect"))
                    {
                        // The guard keeps each id at most once in the list.
                        if (!_mediaFormatsWithExportMetadataEffect.Contains(mediaFormat.Id))
                            _mediaFormatsWithExportMetadataEffect.Add(mediaFormat.Id);
                    }
                    else
                    {
                        _mediaFormatsWithExportMetadataEffect.Remove(mediaFormat.Id);
                    }

                    break;
                case CacheEventType.MediaFormatMediaContentCacheItemRemoved:
                    // A null argument becomes 0, so Remove changes nothing unless id 0 was listed.
                    var formatId = (int) (e.Argument ?? 0);
                    _mediaFormatsWithExportMetadataEffect.Remove(formatId);
                    break;
                case CacheEventType.MetadataBuilt:
                    // Each metadata build becomes a queued operation instead of regenerating
                    // references inline.
                    EnqueueOperation((List<MetadataCacheArgs>) e.Argument);
                    break;
            }
        }

        private void UpdateMediaFormatsWithExportMetadataEffect()
        {
            _mediaFormatsWithExportMetadataEffect = MediaFormatRepository.GetAll().Where(f => f.Data.Contains("ExportMetadataEffect"))
                .Select(f => f.Id).ToList();

            Log.Debug("Updated: MediaFormatsWithExportMetadataEffect.");
        }

        public bool? HandleOperation(DbQueuedOperation queuedOperation, ICancellationToken cancellationToken)
        {
            // Any other operation type gets null; this operation always ends with true.
            if (queuedOperation.Operation == QueuedOperations.ApplyConversionRegeneration)
            {
                // Only cache arguments whose IsModified() is true count; with none, the operation
                // completes having done nothing.
                var args =
                    JsonConverter.Default.Deserialize<ApplyConversionRegenerationArgument>(queuedOperation.Argument)
                        .CacheArgs
                        .Where(a => a.IsModified()).ToList();
                if (!args.Any())
                {
                    return true;
                }

                // Distinct scans each version once; arguments for versions 7, 7 and 9 give [7, 9].
                // The Any check above keeps Aggregate from seeing an empty list.
                var versionIds = args.Select(a => a.VersionId).Distinct().ToList();
                Log.Debug("Applying regeneration of conversions related to VersionIds: [" +
                          versionIds.Select(i => i.ToString()).Aggregate((a, b) => a + ", " + b) + "]");

                versionIds.ForEach(ScanAssetForMcrToRegenerate);
                return true;
            }

            return null;
        }

        private void ScanAssetForMcrToRegenerate(int versionId)
        {
            var mcrList = MediaContentRepository.GetMediaReferences(versionId);
            // A reference qualifies only if it is not deleted, not already flagged, and its format
            // is in the list; ToList fixes the set before updates begin.
            foreach (var mcr in mcrList.Where(r =>
                !r.Deleted && !r.RegenerateMedia && _mediaFormatsWithExportMetadataEffect.Contains(r.MediaFormatId))
                .ToList())
            {
                mcr.RegenerateMedia = true;
                MediaContentRepository.UpdateReference(mcr);
                Log.Debug($"Media content reference, {mcr.MediaContentReferenceId}, was marked for regeneration.");
            }
        }

        public static void EnqueueOperation(List<MetadataCacheArgs> args)
        {
            var queuedOperationRepository = IVObjectFactory.GetInstance<IQueuedOperationRepository>();
            var arg = new ApplyConversionRegenerationArgument
            {
                CacheArgs = args
            };
            // The operation is stored first and the job is triggered afterwards, so the job can
            // find it.
            queuedOperationRepository.Create(QueuedOperations.ApplyConversionRegeneration, arg);
            IVObjectFactory.GetInstance<IScheduledJobEngine>().TriggerJob("ProcessQueuedOperationsJob");
        }
    }

    /// <summary>
    /// Payload stored as JSON under the names given; this dispatcher reads only CacheArgs.
    /// </summary>
    public class ApplyConversionRegenerationArgument
    {
        [JsonProperty("CacheArguments")]
        public IList<MetadataCacheArgs> CacheArgs { get; set; }

        [JsonProperty("startVersionId")] public int StartVersionId { get; set; }
    }
}

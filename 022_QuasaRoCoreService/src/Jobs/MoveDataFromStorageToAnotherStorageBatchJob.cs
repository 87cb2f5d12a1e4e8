/*
 * Copies or moves stored media content from one active media storage plugin to another, one
 * content reference at a time. Execute resolves and checks both plugins. IterateAndProcessMove
 * then reads the source storage's references in pages of 500 and passes each one to
 * ProcessMoveReference. That method either clears a converted format, or copies the bytes, checks
 * the copy by length and, unless CopyOnly is set, deletes the source copy. All counters live on
 * the configuration object, which is serialized through the batch job logger after each copy
 * attempt.
 */
using System;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Transactions;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Jobs;
using QuasaRo.Core.Transactions;

namespace QuasaRo.Core.Service.Jobs
{
    /// <summary>
    /// Execute fills the fields, and the private helpers read them, so the helpers only work after
    /// Execute has resolved the plugins and services.
    /// </summary>
    public class MoveDataFromStorageToAnotherStorageBatchJob: BatchJob<MoveDataFromStorageToAnotherStorageBatchJobConfiguration>
    {
        IApplicationInstanceCache _applicationInstanceCache;
        IInnerMediaContentService _mediaContentService;
        private static readonly ILog Log = LogManager.GetLogger(typeof(MoveDataFromStorageToAnotherStorageBatchJob));
        CorePluginInfo<IMediaStorage> _sourceMediaStoragePlugin;
        CorePluginInfo<IMediaStorage> _targetMediaStoragePlugin;
        IMediaContentRepository _mediaContentRepository;
        IBatchJobLogger _logger;
        /// <summary>
        /// Every check runs before any reference is read, and each failed check throws, so a badly
        /// configured job changes nothing.
        /// </summary>
        public override string Execute(IBatchJobLogger logger, ICancellationToken cancellationToken)
        {
            _logger = logger;
            _applicationInstanceCache = IVObjectFactory.GetInstance<IApplicationInstanceCache>();
            _mediaContentService = IVObjectFactory.GetInstance<IInnerMediaContentService>();
            // Plugins are matched by Id among the active storages only, and the first match is
            // used.
            _sourceMediaStoragePlugin = _applicationInstanceCache.ActiveMediaStorages.FirstOrDefault(m => m.Id == Configuration.FromMediaStorageId);
            if (_sourceMediaStoragePlugin == null)
                throw new QuasaRoCoreException($"Cannot find Source MediaStorage plugin with id {Configuration.FromMediaStorageId}");

            if (!_sourceMediaStoragePlugin.Instance.CanReadBinaryContent())
            {
                throw new QuasaRoCoreException($"Source MediaStorage {_sourceMediaStoragePlugin.Id} {_sourceMediaStoragePlugin.TypeName} cannot read binary content. Move is not supported");
            }

            // Deletion is only required when the source copy will be removed, so CopyOnly lets a
            // storage that cannot delete still serve as a source.
            if (!Configuration.CopyOnly && !_sourceMediaStoragePlugin.Instance.CanDeleteContent())
            {
                throw new QuasaRoCoreException($"Source MediaStorage {_sourceMediaStoragePlugin.Id} {_sourceMediaStoragePlugin.TypeName} cannot delete content. Move is not supported. Try setting CopyOnly to true.");
            }

            _targetMediaStoragePlugin = _applicationInstanceCache.ActiveMediaStorages.FirstOrDefault(m => m.Id == Configuration.ToMediaStorageId);
            if (_targetMediaStoragePlugin == null)
                throw new QuasaRoCoreException($"Cannot find Target MediaStorage plugin with id {Configuration.ToMediaStorageId}");
            _mediaContentRepository = IVObjectFactory.GetInstance<IMediaContentRepository>();

            IterateAndProcessMove(cancellationToken);
            // The summary reads the counters that ProcessMoveReference increments. For example,
            // ItemsCopied 40 with ItemsRemoved 38 means two source deletions failed after their
            // copies succeeded.
            return $"ItemsCopied: {Configuration.ItemsCopied}, ItemsRemoved:{Configuration.ItemsRemoved}, ItemsCleared:{Configuration.ItemsCleared}, FromMediaStorageId:{Configuration.FromMediaStorageId}, ToMediaStorageId:{Configuration.ToMediaStorageId}, IssuedWarnings:{Configuration.IssuedWarnings}, ItemsToMove:{Configuration.ItemsToMove}, TotalNumberOfItems:{Configuration.TotalNumberOfItems}";
        }


        /// <summary>
        /// The loop ends on an empty page, on reaching ItemsToMove, or on a pass that makes no
        /// progress. Cancellation is checked before each page and before each reference.
        /// </summary>
        private void IterateAndProcessMove(ICancellationToken cancellationToken)
        {
            var numberOfMediaContentReferences = _mediaContentRepository.GetNoOfStoredItems(Configuration.FromMediaStorageId);

            const int take = 500;
            var itemsMoved = 0;
            var skip = 0;

            // Example: 1200 stored items with ItemsToMove 300 give totalItems 300. An ItemsToMove
            // of zero or less means no cap, so totalItems stays 1200. The value only feeds
            // progress and reporting.
            var totalItems = numberOfMediaContentReferences;
            if (Configuration.ItemsToMove > 0)
            {
                totalItems = Math.Min(totalItems, Configuration.ItemsToMove);
            }

            _logger.UpdateProgress(0, $"Move (up to) {totalItems} contents from storage {_sourceMediaStoragePlugin.TypeName}({_sourceMediaStoragePlugin.Id}) to {_targetMediaStoragePlugin.TypeName}({_targetMediaStoragePlugin.Id}) initiated. (Might be filtered by versionId)");
            Configuration.TotalNumberOfItems = totalItems;

            var itemsProcessed = 0;
            //get first chunk
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // This check uses the configuration's counters, so any counts the configuration
                // already holds also count toward the limit.
                if (Configuration.ItemsToMove > 0 && Configuration.ItemsCleared + Configuration.ItemsCopied >= Configuration.ItemsToMove)
                {
                    return;
                }

                // The request filters on the source storage id and starts at offset skip. A copied
                // or cleared reference has its storage fields rewritten, so skip grows only for
                // references that stay in place, and the next page starts right after those.
                var mediaContentReferences = _mediaContentRepository.GetMediaContentReferencesInStore(new GetMediaContentReferencesInStoreRequest
                {
                    MediaStorageTypeId = Configuration.FromMediaStorageId,
                    VersionId = Configuration.MediaVersionId,
                    Skip = skip,
                    Take = take
                });

                if (mediaContentReferences.Count == 0)
                {
                    return;
                }

                foreach (var mediaContentReference in mediaContentReferences)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // itemsMoved counts both cleared and copied references, since
                    // ProcessMoveReference returns true for both.
                    if (Configuration.ItemsToMove > 0 && itemsMoved >= Configuration.ItemsToMove)
                    {
                        return;
                    }

                    // Example: 150 moved of 300 reports 50 percent.
                    _logger.UpdateProgress((int)(100d * itemsMoved / totalItems), "Processing reference " + mediaContentReference.MediaContentReferenceId + "/" + mediaContentReference.Name);
                    // True means the reference was cleared or moved. False means it stays and is
                    // stepped over by raising skip.
                    if (ProcessMoveReference(mediaContentReference))
                    {
                        itemsMoved++;
                    }
                    else
                    {
                        skip++;
                    }
                }

                //In case processing did not produce any new itemsProcessed, abort to avoid infinite loop
                var itemsTotalProcessed = itemsMoved + skip;
                // Example: if a pass ends at 480 moved and 20 skipped, the next pass must end
                // above 500, otherwise the job stops with a warning.
                if (itemsTotalProcessed <= itemsProcessed)
                {
                    Log.Warn($"Progress is halted, iterator did not process any new items, aborting. itemsProcessed: {itemsProcessed}, itemsMoved: {itemsMoved}, skip: {skip}, newItemsProcessed: {itemsTotalProcessed}");
                    return;
                }
                else
                {
                    itemsProcessed = itemsTotalProcessed;
                }
            }
        }

        /// <summary>
        /// Returns true for a cleared conversion or a committed copy, even if deleting the source
        /// afterwards fails, and false for a skipped or failed reference. The first two branches
        /// return before the try block, so the configuration is only re-serialized for references
        /// that reach the copy path.
        /// </summary>
        private bool ProcessMoveReference(DbMediaContentReference reference)
        {
            // With both OnlyProcessOriginals and ClearConversions set, this check returns first,
            // so non-original formats are never cleared.
            if (Configuration.OnlyProcessOriginals && reference.MediaFormatId != _applicationInstanceCache.OriginalFormat.Id)
            {
                return false;
            }

            // With ClearConversions set, converted formats are not copied: their storage link is
            // dropped and they count as cleared, not copied.
            if (Configuration.ClearConversions && reference.MediaFormatId != _applicationInstanceCache.OriginalFormat.Id)
            {
                // CopyOnly leaves the source bytes in place and only detaches the reference from
                // its storage and converter. Otherwise the content is removed through the service,
                // with the converter type reset on the reference.
                if (Configuration.CopyOnly)
                {
                    //POSSIBLE, BUT NOT RELIABLE IN CASE OF EXCEPTIONS
                    reference.MediaStorageTypeId = null;
                    reference.MediaStorageId = null;
                    reference.MediaStorageValue = null;
                    reference.MediaConverterTypeId = null;
                    _mediaContentService.UpdateReference(reference);
                }
                else
                {
                    _mediaContentService.RemoveMediaContent(reference, r =>
                    {
                        r.MediaConverterTypeId = null;
                    });
                }

                Configuration.ItemsCleared++;
                return true;
            }

            //Dereference Media Content
            var orgReference = new DbMediaContentReference(reference);
            // The snapshot on the previous line keeps the source location, because reference is
            // overwritten with the target's values below. copied records whether the copy was
            // committed, which decides the return value if a later step throws.
            var copied = false;
            try
            {
                // The reference update and both storage reads run in one transaction scope. The
                // scope is completed only after the byte counts match, so any throw before that
                // leaves it uncompleted and the reference is reported as not moved.
                using (var transactionScope = new CoreTransactionScope(TransactionScopeOption.Required))
                {
                    long? totalContentLength = null;
                    var factoryParams = MediaContentRequestParameters.Stream;

                    //if the target storage supports streaming we can stream it
                    if (_targetMediaStoragePlugin.Instance.SupportsFeature(MediaStorageFeature.StreamContent))
                    {
                        factoryParams = MediaContentRequestParameters.UriOrStream;
                    }

                    using (var mc = _sourceMediaStoragePlugin.Instance.ReadMediaContent(reference, factoryParams))
                    {
                        if (mc == null)
                        {
                            throw new QuasaRoCoreException("The media reference "+ reference.MediaContentReferenceId + " could not be read as a binary http content. Cannot move it");
                        }

                        // The source location fields are cleared before storing, so the source's
                        // values are not carried into reference by the copy below.
                        mc.MediaStorageValue = null;
                        mc.MediaStorageId = null;

                        // The length comes from whichever of the two content types was returned.
                        // Any other type leaves it null, and the reference is not moved.
                        if (mc is BinaryHttpMediaContent binary)
                        {
                            totalContentLength = binary.ContentSource.TotalLength;

                        }

                        if (mc is ExternalMediaContent external)
                        {
                            totalContentLength = external.CalculateTotalLength();
                        }

                        if (totalContentLength == null)
                        {
                            throw new QuasaRoCoreException($"Cannot calculate TotalLength of source content type {mc.GetType()}");
                        }

                        Log.Debug($"Read content reference {reference.MediaContentReferenceId}, total {totalContentLength} bytes");

                        // After storing, the content is tagged with the target plugin id and
                        // copied into reference, which from then on describes the target location.
                        _targetMediaStoragePlugin.Instance.StoreMedia(mc);
                        mc.MediaStorageTypeId = _targetMediaStoragePlugin.Id;
                        reference.CopyFromMediaContentBase(mc);

                    }
                    //Saves the content reference doing an update
                    _mediaContentRepository.UpdateReference(reference);

                    //verifying that the move went OK
                    using (var bc = _targetMediaStoragePlugin.Instance.ReadMediaContent(reference, MediaContentRequestParameters.Stream) as BinaryHttpMediaContent)
                    {
                        // The read-back uses as, so a null means the target returned nothing or a
                        // non-binary type, and either case fails the move.
                        if (bc == null)
                        {
                            throw new QuasaRoCoreException("Failed to move content for reference " + reference.MediaContentReferenceId);
                        }
                        // Example: a source of 1048576 bytes that reads back as 1048000 bytes
                        // throws here, before the scope is completed.
                        var restoredTotalContentLength = bc.ContentSource.TotalLength;

                        //verifying that the byte count is OK
                        if (restoredTotalContentLength != totalContentLength)
                        {
                            throw new QuasaRoCoreException($"Failed to move content for reference {reference.MediaContentReferenceId}, bytes mismatch: Source {totalContentLength}, Target {restoredTotalContentLength}");
                        }
                    }

                    // copied becomes true only after Complete. A later failure in the source
                    // removal is therefore reported as a cleanup failure, and the reference still
                    // counts as moved.
                    transactionScope.Complete();
                    copied = true;
                    Configuration.ItemsCopied++;
                }

                //Cleanup original copy


                if (!Configuration.CopyOnly)
                {
                    //add delay to avoid concurrency problem in the storage
                    System.Threading.Tasks.Task.Delay(1);
                    // Removal uses the pre-copy snapshot, because reference already points at the
                    // target.
                    _sourceMediaStoragePlugin.Instance.RemoveMediaContent(orgReference);
                    Configuration.ItemsRemoved++;
                }

                return true;
            }
            catch (Exception ex)
            {
                // A failed copy returns false, so the caller raises skip. A failed source deletion
                // returns true, because the reference was already moved.
                var action = copied
                    ? $"Failed to remove copied content; Id:{orgReference.MediaContentReferenceId} StorageTypeId: {orgReference.MediaStorageTypeId} StorageId: {orgReference.MediaStorageId} StorageValue:{orgReference.MediaStorageValue}"
                    : "Cannot move reference " + reference.MediaContentReferenceId + ".";
                _logger.Warn(action, ex);
                Configuration.IssuedWarnings++;

                return copied;
            }
            finally
            {
                // This runs for every reference that entered the try block, on success or failure,
                // and saves the current counters. A failure to save is only logged and does not
                // change the result.
                try
                {
                    _logger.UpdateConfig(SerializeConfiguration());
                }
                catch (Exception ex)
                {
                    Log.Warn("Failed to update config", ex);
                }
            }
        }
    }

    /// <summary>
    /// Holds both the job's input settings and its running counters, which are updated during the
    /// run and serialized after each copy attempt. MediaVersionId is passed through as the version
    /// filter of the reference query.
    /// </summary>
    public class MoveDataFromStorageToAnotherStorageBatchJobConfiguration
    {
        public int FromMediaStorageId { get; set; }
        public int ToMediaStorageId { get; set; }
        public int ItemsToMove { get; set; }
        public int[] MediaVersionId { get; set; }
        public int ItemsCopied { get; set; }
        public int TotalNumberOfItems { get; set; }
        public int IssuedWarnings { get; set; }
        public int ItemsRemoved { get; set; }
        public bool CopyOnly { get; set; }
        public bool OnlyProcessOriginals { get; set; }
        public bool ClearConversions { get; set; }
        public int ItemsCleared { get; set; }
    }
}

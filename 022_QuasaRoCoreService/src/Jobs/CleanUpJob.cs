/*
 * Runs three independent cleanups at the same time on each scheduled run. One purges content,
 * shares, formats and vaults already marked deleted. The other two remove orphaned uploads and zip
 * download items, both bounded by a cutoff 24 hours back. CaptureErrorAsync wraps each cleanup and
 * turns a failure into a returned exception, so one failing cleanup does not stop the others; only
 * cancellation is rethrown. Services are resolved once in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using QuasaRo.Abstractions;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Scheduler;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess.Repositories;

namespace QuasaRo.Core.Service.Jobs
{
    public sealed class CleanUpJob : ScheduledJob2Base
    {
        /// <summary>
        /// Starts as the shared class logger; the internal setter lets same-assembly code replace
        /// it, and every error path in this class writes through it.
        /// </summary>
        internal ILog Log { get; set; }
        private static readonly ILog LogDefault = LogManager.GetLogger(typeof(CleanUpJob));

        private readonly IMediaContentService _mediaContentService;
        private readonly IMediaFormatService _mediaFormatService;
        private readonly IMediaShareService _mediaShareService;
        private readonly IVaultService _vaultService;
        private readonly IMediaVersionRepository _mediaVersionRepository;
        private readonly IMediaContentRepository _mediaContentRepository;
        private readonly IApplicationInstanceCache _applicationInstanceCache;

        public CleanUpJob()
        {
            Log = LogDefault;
            ICoreServiceFactory serviceFactory = IVObjectFactory.GetInstance<ICoreServiceFactory>();
            _mediaContentService = serviceFactory.GetService<IMediaContentService>();
            _mediaFormatService = serviceFactory.GetService<IMediaFormatService>();
            _mediaShareService = serviceFactory.GetService<IMediaShareService>();
            _vaultService = serviceFactory.GetService<IVaultService>();
            _mediaVersionRepository = IVObjectFactory.GetInstance<IMediaVersionRepository>();
            _mediaContentRepository = IVObjectFactory.GetInstance<IMediaContentRepository>();
            _applicationInstanceCache = IVObjectFactory.GetInstance<IApplicationInstanceCache>();
        }

        public override void Run(ICancellationToken cancellationToken)
        {
            // Cutoff in UTC: a run at 12:00 UTC on one day passes 12:00 UTC of the previous day to
            // the upload and zip cleanups.
            DateTime deadline = DateTime.UtcNow.AddHours(-24);

            Task<Exception>[] tasks =
                {
                    // clean up deleted media items
                    CaptureErrorAsync(() => CleanUpDeletedItemsAsync(cancellationToken)),

                    CaptureErrorAsync(() => CleanUpUploadedFilesAsync(deadline, cancellationToken)),

                    CaptureErrorAsync(() => CleanUpZipFilesAsync(deadline, cancellationToken))
                };

            //wait for all cleanup processes, and aggregate errors
            Exception[] errors = Task.WhenAll(tasks).Result;

            //count number of non-null errors
            int numberOfErrors = errors.Where(e => e != null).ToList().Count;
            // Captured errors were already logged one by one, so they are only summarized here and
            // Run returns normally. A cancellation rethrown by CaptureErrorAsync makes the Result
            // above throw instead of reaching this count.
            if (numberOfErrors > 0)
            {
                Log.Error("Cleanup job was finished with errors");
            }
        }

        /// <summary>
        /// Runs the delegate on a pool thread and blocks on its task. The returned task completes
        /// with null on success and with the caught exception on failure; it faults only through
        /// cancellation.
        /// </summary>
        internal async Task<Exception> CaptureErrorAsync(Func<Task> task)
        {
            return await Task.Run(() =>
                                  {
                                      try
                                      {
                                          // Wait wraps failures of the returned task in
                                          // AggregateException, so that branch is the usual one.
                                          // The later catches only see exceptions the delegate
                                          // throws before it hands back a task.
                                          task().Wait();
                                          return null;
                                      }
                                      catch (AggregateException e)
                                      {
                                          OperationCanceledException canceled = null;
                                          // Every inner exception that is not a cancellation is
                                          // logged with its position, for example "2 of 3". If any
                                          // inner exception is a cancellation, the last one found
                                          // is rethrown after the loop, so cancellation takes
                                          // precedence over real errors.
                                          for (int x = 0; x < e.InnerExceptions.Count; x++)
                                          {
                                              Exception inner = e.InnerExceptions[x];
                                              var innerCanceled = inner as OperationCanceledException;
                                              if (innerCanceled != null)
                                              {
                                                  canceled = innerCanceled;
                                              }
                                              else
                                              {
                                                  Log.Error($"AggregatedException inner exception {x + 1} of {e.InnerExceptions.Count}",
                                                            inner);
                                              }
                                          }
                                          if (canceled != null)
                                          {
                                              throw canceled;
                                          }
                                          // When no inner exception was a cancellation, the whole
                                          // aggregate is returned as this cleanup's error.
                                          return e;
                                      }
                                      catch (OperationCanceledException)
                                      {
                                          //We don't need stack traces when operation is canceled by user
                                          throw;
                                      }
                                      catch (Exception e)
                                      {
                                          Log.Error("Captured error", e);
                                          return e;
                                      }
                                  });
        }

        internal async Task CleanUpZipFilesAsync(
            DateTime deadline,
            ICancellationToken cancellationToken)
        {
            // The zip download extension is resolved on each call rather than in the constructor,
            // and it receives the same 24 hour cutoff as the upload cleanup.
            IZipDownload zipDownload = IVObjectFactory.GetInstance<IZipDownload>();
            await zipDownload.RemoveItemsAsync(deadline, cancellationToken);
        }

        private async Task CleanUpUploadedFilesAsync(
            DateTime deadline,
            ICancellationToken cancellationToken)
        {
            // Collects the upload ids of the media versions matched below; if nothing matches, an
            // empty list is still passed on.
            var uploadIds = new List<UploadContentId>();
            
            // Find files that are still "Uploading"
            var request = new FindByStateRequest {State = MediaItemStates.OriginalContentStored, Value = MediaItemStates.CreatedInCore};
            // The request's State and Value pair selects the versions; a null or empty result
            // skips straight to the removal call.
            var waitingForDeletion = _mediaVersionRepository.FindByState(request);
            if (waitingForDeletion != null && waitingForDeletion.Count > 0)
            {
                foreach (var mediaVersion in waitingForDeletion)
                {
                    // Checked for each version, so cancellation can cut a long list short between
                    // lookups.
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        // Get the "mediaStorageValue"
                        var contentReference =
                            _mediaContentRepository.GetMediaContentReferenceRaw(
                                mediaVersion.Id,
                                _applicationInstanceCache.OriginalFormat.Id);

                        // A missing original-format reference counts as an error; the version is
                        // not silently skipped.
                        if (contentReference == null)
                        {
                            throw new QuasaRoException("Cannot find original media content reference");
                        }

                        var uploadId = new UploadContentId(contentReference.MediaStorageValue);
                        uploadIds.Add(uploadId);
                    }
                    catch (Exception e)
                    {
                        // Any lookup failure, including the missing reference just above, is
                        // rewrapped with the version and format ids. It ends this cleanup before
                        // any upload is removed, and CaptureErrorAsync then reports it.
                        throw new QuasaRoException(
                            $"Error finding uploaded content id for media version {mediaVersion.Id} (format id {_applicationInstanceCache.OriginalFormat.Id})", e);
                    }
                }
            }

            cancellationToken.ThrowIfCancellationRequested();

            IUpload uploadExtension = IVObjectFactory.GetInstance<IUpload>();
            // This call is reached only if every matched version produced an id, so the extension
            // either gets the complete list or no removal happens at all.
            await uploadExtension.RemoveOrphanedUploadsAsync(deadline, uploadIds, cancellationToken);
        }

        private async Task CleanUpDeletedItemsAsync(ICancellationToken cancellationToken)
        {
            // The four cleanups are synchronous, so they run in order on a pool thread.
            // Cancellation is checked between steps and cannot interrupt a step that is already
            // running, and a step that throws skips all the steps after it.
            await Task.Run(
                () =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    _mediaContentService.CleanUpDeletedContent();
                    cancellationToken.ThrowIfCancellationRequested();
                    _mediaShareService.CleanUpDeletedShares();
                    cancellationToken.ThrowIfCancellationRequested();
                    _mediaFormatService.CleanUpDeletedFormats();
                    cancellationToken.ThrowIfCancellationRequested();
                    _vaultService.CleanUpDeletedVaults();
                });
        }
    }
}

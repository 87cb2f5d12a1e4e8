/*
 * Moves original-format media content from a Vidispine media storage to an Azure media storage,
 * checking both storages by plugin id, exact type name and priority before any work starts.
 * Execute loads the content references held in the source storage and narrows them to the original
 * format, to media items that are not deleted, to the optional item and version id lists, and to
 * an optional record cap. For each current version it downloads the content to a temporary file,
 * uploads it in chunks, stores it as a new current version, and then calls RemoveVersion on the
 * old one. The configuration object also holds the run's counters, and the logger receives a
 * serialized copy of it after every item.
 */
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.IO;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Jobs;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace QuasaRo.Core.Service.Jobs {

    /// <summary>
    /// Holds both the job's inputs and the counters that Execute and RemoveVersion increment while
    /// the job runs.
    /// </summary>
    public class MigrateVidispineVideoToAzureMediaBatchJobConfiguration {

        public int FromVidispineStorageId { get; set; }
        public int ToAzureMediaStorageId { get; set; }
        public bool RemoveOldVidispineVersion { get; set; }

        /// <summary>
        /// When true, each reference is still resolved to an external URL, but nothing is
        /// downloaded, uploaded, stored or deleted.
        /// </summary>
        public bool ReportOnly { get; set; }

        /// <summary>
        /// Zero or negative means no cap; the cap is applied after every other filter.
        /// </summary>
        public int MaxNoOfRecords { get; set; }

        /// <summary>
        /// Null or empty means no filter by version id; otherwise it combines with MediaItemId, so
        /// a reference must match both lists.
        /// </summary>
        public int[] MediaVersionId { get; set; }

        /// <summary>
        /// Counts every item the loop reaches, including skipped non-current versions and failures.
        /// </summary>
        public int ItemsProcessed { get; set; }
        public int ItemsCopied { get; set; }
        public int ItemsRemoved { get; set; }

        public int IssuedWarnings { get; set; }
        public int[] MediaItemId { get; set; }
    }

    /// <summary>
    /// Every dependency is resolved from the container when the job instance is constructed, not
    /// per run.
    /// </summary>
    public class MigrateVidispineVideoToAzureMediaBatchJob : BatchJob<MigrateVidispineVideoToAzureMediaBatchJobConfiguration> {
        readonly QuasaRo.Common.Services.IMediaVersionService _mediaVersionService = IVObjectFactory.GetInstance<QuasaRo.Common.Services.IMediaVersionService>();
        readonly IInnerMediaContentService _mediaContentService = IVObjectFactory.GetInstance<IInnerMediaContentService>();

        readonly IUploadService _uploadService = IVObjectFactory.GetInstance<IUploadService>();

        readonly IMediaContentRepository _mediaContentRepository = IVObjectFactory.GetInstance<IMediaContentRepository>();

        readonly IMediaVersionRepository _mediaVersionRepository = IVObjectFactory.GetInstance<IMediaVersionRepository>();

        readonly IApplicationInstanceCache _applicationInstanceCache = IVObjectFactory.GetInstance<IApplicationInstanceCache>();
        private static readonly ILog Log = LogManager.GetLogger(typeof(MigrateVidispineVideoToAzureMediaBatchJob));

        public override string Execute(IBatchJobLogger logger, QuasaRo.Abstractions.ICancellationToken cancellationToken) {

            // The source must be an active storage; an inactive or unknown id stops the job before
            // any content is touched.
            CorePluginInfo<IMediaStorage> sourceStorage = _applicationInstanceCache.ActiveMediaStorages.FirstOrDefault(m => m.Id == Configuration.FromVidispineStorageId);

            if (sourceStorage == null)
            {
                throw new QuasaRoCoreException($"Cannot find Source MediaStorage plugin with id {Configuration.FromVidispineStorageId}");
            }

            // The type name must match this assembly-qualified string exactly; a subclass or
            // renamed plugin fails the check.
            const string sourceTypeId = "QuasaRo.Core.Vidispine.Storage.VidispineMediaStorage,QuasaRo.Core.Vidispine";

            if (sourceStorage.TypeName != sourceTypeId)
            {
                throw new QuasaRoCoreException("Source media storage is not a vidispine storage. Expected " + sourceTypeId + " but was " + sourceStorage.TypeName);
            }

            CorePluginInfo<IMediaStorage> targetStorage = _applicationInstanceCache.ActiveMediaStorages.FirstOrDefault(m => m.Id == Configuration.ToAzureMediaStorageId);

            if (targetStorage == null)
            {
                throw new QuasaRoCoreException($"Cannot find Target MediaStorage plugin with id {Configuration.ToAzureMediaStorageId}");
            }

            const string targetTypeId = "QuasaRo.Core.AzureMediaServices.MediaServiceStorage,QuasaRo.Core.AzureMediaServices";

            if (targetStorage.TypeName != targetTypeId)
            {
                throw new QuasaRoCoreException("Target media storage is not an azure media storage. Expected " + targetTypeId + " but was " + targetStorage.TypeName);
            }

            // The maximum includes the target itself, and a null priority counts as 0; with
            // priorities 1, 5 and 3, a target of 3 throws because 3 < 5.
            int maxSrcPrio = _applicationInstanceCache.ActiveMediaStorages.Select(x => x.Priority ?? 0).Max();

            if ((targetStorage.Priority ?? 0) < maxSrcPrio) {
                throw new QuasaRoCoreException($"Azure media storage {Configuration.ToAzureMediaStorageId} with priority {targetStorage.Priority ?? 0} has lower priority than the current highest priority storage {maxSrcPrio}. Target storage must have highest priority.");
            }

            // PopulateMediaVersion is required because the filters below read
            // r.MediaVersion.MediaItem.
            IList<DbMediaContentReference> mediaContentReferences = _mediaContentRepository.GetMediaContentReferencesInStore(new GetMediaContentReferencesInStoreRequest()
            {
                MediaStorageTypeId = Configuration.FromVidispineStorageId,
                PopulateMediaVersion = true,
            });

            mediaContentReferences = mediaContentReferences.Where(r => r.MediaFormatId == _applicationInstanceCache.OriginalFormat.Id).ToList();

            mediaContentReferences = mediaContentReferences.Where(r => !r.MediaVersion.MediaItem.Deleted).ToList();

            if (Configuration.MediaItemId != null && Configuration.MediaItemId.Length > 0)
            {
                mediaContentReferences = mediaContentReferences.Where(r => Configuration.MediaItemId.Contains(r.MediaVersion.MediaItemId)).ToList();
            }

            if (Configuration.MediaVersionId != null && Configuration.MediaVersionId.Length > 0)
            {
                mediaContentReferences = mediaContentReferences.Where(r => Configuration.MediaVersionId.Contains(r.VersionId)).ToList();
            }

            // With MaxNoOfRecords 10, only the first ten references that passed the filters above
            // are processed.
            if (Configuration.MaxNoOfRecords > 0)
            {
                mediaContentReferences = mediaContentReferences.Take(Configuration.MaxNoOfRecords).ToList();
            }
            

            for (int i = 0; i < mediaContentReferences.Count; i++)
            {
                // Checked before the try block, so cancellation escapes the loop instead of being
                // counted as a warning.
                cancellationToken.ThrowIfCancellationRequested();
                DbMediaContentReference content = mediaContentReferences[i];
                Configuration.ItemsProcessed++;

                // Stays null until a temporary file is created, so the cleanup in finally is
                // skipped for items that never download.
                string tmpDl = null;

                try {

                    Log.Debug($"Processing content {content.MediaContentReferenceId} ver: {content.MediaVersion} format: {content.MediaFormatId}");

                    // Reloaded so the owning MediaItem's CurrentVersionId can be compared.
                    DbMediaVersion mediaVersion = _mediaVersionRepository.Get(content.VersionId, true);

                    // Non-current versions are never copied; they are only passed to
                    // RemoveVersion, and the continue still runs the finally block.
                    if (mediaVersion.Id != mediaVersion.MediaItem.CurrentVersionId)
                    {
                        Log.Debug("Ignoring not current version");

                        RemoveVersion(mediaVersion.Id);

                        continue;
                    }


                    Log.Debug($"Downloading original media: {mediaVersion.MediaItemId} ({content.VersionId}) {content.Name} {content.ContentType}");
                    // A result of any other content type makes the cast yield null, which leads to
                    // the exception below and a warning for this item.
                    Common.Data.ExternalMediaContent fromContent = _mediaContentService.GetMediaContent(content, Common.Data.MediaContentRequestParameters.UriOrStream) as Common.Data.ExternalMediaContent;

                    if (fromContent == null)
                    {
                        throw new QuasaRoCoreException($"No external content found for version {content.VersionId} and original format {_applicationInstanceCache.OriginalFormat.Id}");
                    }

                    Log.Debug("Retrieved download url:  " + fromContent.RedirectUrl);

                    if (!Configuration.ReportOnly)
                    {
                        string uploadId = null;

                        // 262144 bytes is 256 KiB; one buffer is reused for every chunk of every
                        // upload in this item.
                        const int chunkSize = 262144;
                        byte[] buffer = new byte[chunkSize];


                        HttpWebRequest httpWebRequest = WebRequest.CreateHttp(fromContent.RedirectUrl);

                        // The path is assigned before the download starts, so the finally block
                        // deletes the file even when the request or the copy fails.
                        tmpDl = Path.GetTempFileName();

                        using (WebResponse response = httpWebRequest.GetResponse())
                        {
                            Log.Debug("Downloading file, content length " + StringConverterUtil.ConvertBytesToString(response.ContentLength) + ", type " + response.ContentType);

                            using (Stream responseStream = response.GetResponseStream())
                            {
                                Log.Debug("Storing download to " + tmpDl);

                                IOUtil.CopyStreamStats cs = new IOUtil.CopyStreamStats();

                                using (FileStream st = File.OpenWrite(tmpDl))
                                {
                                    IOUtil.CopyStream(responseStream, st, cs);
                                }

                                // An incomplete copy aborts the item before any upload begins, so
                                // no partial version is stored.
                                if (!cs.Completed)
                                {
                                    throw new QuasaRoCoreException($"Download was not completed. {cs}");
                                }

                                Log.Debug($"Download completed: {cs}");
                            }
                        }

                        // The first upload call passes a null uploadId, and each returned id is
                        // passed to the next call; a 600000-byte file is sent as chunks of 262144,
                        // 262144 and 75712 bytes.
                        using (FileStream fs = File.OpenRead(tmpDl))
                        {
                            int offset = 0;

                            for( int nRead = fs.Read(buffer, 0, buffer.Length ); nRead > 0; 
                                nRead = fs.Read(buffer, 0, buffer.Length)) {

                                Log.Debug($"Uploading chunk {offset}-{offset + nRead} uploadId: {uploadId}");

                                // The MemoryStream wraps the shared buffer, whose contents the
                                // next Read overwrites.
                                uploadId = _uploadService.UploadFileContent(new MemoryStream(buffer, 0, nRead), uploadId);
                                offset += nRead;
                            }
                        }

                        Log.Debug($"Uploaded original media:{uploadId} {mediaVersion.MediaItemId} ({content.VersionId}) {content.Name} {content.ContentType}");

                        // The new version is attached to the same media item as the version being
                        // replaced.
                        QuasaRo.Common.Data.MediaVersion newVersion = _mediaContentService.StoreContentAsNewVersion(uploadId, content.Name, content.ContentType, mediaVersion.MediaItemId);

                        // Copying Created and CreatedBy makes the new version keep the old
                        // version's creation time and author.
                        _mediaVersionRepository.Update(newVersion.Id, ver => { ver.Created = mediaVersion.Created; ver.CreatedBy = mediaVersion.CreatedBy; });

                        // The new version becomes current before the old one is removed, so the
                        // item is not left without a current version.
                        _mediaVersionService.SetCurrent(newVersion.Id);
                        Configuration.ItemsCopied++;

                        RemoveVersion(content.VersionId);
                    }
                    
                }
                catch (System.Exception ex) {
                    string desc = $"Failed to migrate content {content.MediaContentReferenceId} ({content.VersionId})";
                    Log.Warn(desc, ex);

                    Configuration.IssuedWarnings++;
                }
                finally {

                    // Deleting the temporary file per item keeps disk use to at most one
                    // downloaded file at a time.
                    if (tmpDl != null && File.Exists(tmpDl))
                    {
                        File.Delete(tmpDl);
                    }

                    // Uses the index before increment, so with 4 items the reported values are 0,
                    // 25, 50 and 75, and the loop never reports 100.
                    int progress = (int)(100d * i / mediaContentReferences.Count);
                    logger.UpdateProgress(progress, $"Processed content version {content.VersionId}");

                    // A failure to store the configuration is only logged, so it never stops the
                    // migration.
                    try
                    {
                        logger.UpdateConfig(SerializeConfiguration());
                    }
                    catch (System.Exception ex)
                    {
                        Log.Warn("Failed to update config", ex);
                    }
                }

            }

            return $"Items processed: {Configuration.ItemsProcessed}, copied: {Configuration.ItemsCopied}, removed: {Configuration.ItemsRemoved}, Warnings: {Configuration.IssuedWarnings}";
        }

        /// <summary>
        /// Does nothing unless RemoveOldVidispineVersion is set and ReportOnly is off; ItemsRemoved
        /// counts only the versions actually passed to Delete.
        /// </summary>
        private void RemoveVersion(int versionId) {

            if (!Configuration.RemoveOldVidispineVersion) {
                return;                
            }

            if (Configuration.ReportOnly)
            {
                Log.Info($"Not removing version {versionId}, reporting only");
                return;
            }

            Log.Info($"Removing version {versionId}");
            _mediaVersionService.Delete(versionId);

            Configuration.ItemsRemoved++;
        }
    }
}

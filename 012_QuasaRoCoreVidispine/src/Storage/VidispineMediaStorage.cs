/*
 * Connects the media pipeline to a Vidispine server through ApiHelper. It serves content back as
 * redirect URLs or HTTP streams, deletes items, reports free storage as a license message, and
 * turns the server's item shapes and metadata into RawMetadata. Load must run before Init, because
 * Init refuses to run without the ApiHelper that Load builds from the plugin's JSON config. Each
 * content reference keeps its Vidispine state as StorageData JSON in MediaStorageValue. Binary
 * uploads are sent in chunks on a BackgroundWorker and can resume, because UpdateStorageData
 * persists the transfer id and byte count after every chunk. Both upload paths then poll the
 * import job for an itemId, save it, and mark the version with OriginalContentStored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using QuasaRo.Abstractions;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Common.Serialization;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Analysers;
using QuasaRo.Core.Common.Analysers.Data;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Core.Lib.IO;
using QuasaRo.Core.Vidispine.Data;
using QuasaRo.Core.Vidispine.Resources;
using QuasaRo.Vidispine.Common;
using QuasaRo.Vidispine.Common.Configuration;
using QuasaRo.Vidispine.Common.Data;
using IMediaContentService = QuasaRo.Core.Common.Services.IMediaContentService;
using IMediaFormatService = QuasaRo.Core.Common.Services.IMediaFormatService;
using IMediaVersionService = QuasaRo.Core.Common.Services.IMediaVersionService;
using TimeSpan = System.TimeSpan;

namespace QuasaRo.Core.Vidispine.Storage
{
    /// <summary>
    /// One object serves as storage, plugin, metadata analyser and configurable plugin, so Load and
    /// Init set up the state that all those roles share.
    /// </summary>
    public class VidispineMediaStorage : IMediaStorage, ICorePlugin, IMediaAnalyser, IConfigurableCorePlugin
    {
        /// <summary>
        /// Static, so every plugin instance writes to the same logger.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(VidispineMediaStorage));
        /// <summary>
        /// The three service fields stay null until Init runs, so storing and metadata reading
        /// depend on Init having been called.
        /// </summary>
        private IMediaFormatService _mediaFormatService;
        private IMediaContentService _mediaContentService;
        private IMediaVersionService _mediaVersionService;

        /// <summary>
        /// _info and _storageTypeId both come from Load. _info.Id marks stored content as belonging
        /// to this plugin and is checked again in ReadMetadata. _storageTypeId goes into the
        /// license messages.
        /// </summary>
        private ICorePluginInfo _info;
        private int _storageTypeId;

        /// <summary>
        /// Load replaces this with a new instance each time. Its Config supplies StorageId,
        /// ImportTag, TranscoderResourceId, MaxContentLength and BaseUrl to every request built
        /// below.
        /// </summary>
        public IApiHelper ApiHelper { get; set; }

        /// <summary>
        /// Deserializes info.Config as a VidispineConfig JSON document. A malformed config fails
        /// here, before Init can be reached.
        /// </summary>
        public void Load(ICorePluginInfo info)
        {
            _info = info;
            _storageTypeId = info.Id;
            var config = JsonConverter.Default.Deserialize<VidispineConfig>(info.Config);
            ApiHelper = new ApiHelper(config);
        }

        public void Init(IServiceFactory serviceFactory)
        {
            // Load is the only shown code that sets ApiHelper, so this check enforces the
            // Load-then-Init order.
            if (ApiHelper == null)
            {
                throw new QuasaRoException("You need to invoke LoadConfig before calling Init");
            }

            _mediaFormatService = serviceFactory.GetService<IMediaFormatService>();
            _mediaContentService = serviceFactory.GetService<IMediaContentService>();
            _mediaVersionService = serviceFactory.GetService<IMediaVersionService>();
        }


        /// <summary>
        /// The request format is tested in a fixed order. NetworkPath gets no content (null).
        /// RedirectUrl or Download gets an ExternalMediaContent pointing at the server's download
        /// URL. Parameters equal to Stream get a binary HTTP stream, and anything else gets a
        /// VidispineMediaContent.
        /// </summary>
        public MediaContent ReadMediaContent(
            DbMediaContentReference reference,
            MediaContentRequestParameters parameters)
        {
            if (parameters.RequestFormat == MediaContentRequestFormat.NetworkPath)
            {
                return null;
            }

            if (parameters.RequestFormat == MediaContentRequestFormat.RedirectUrl || parameters.Download)
            {
                string downloadUrl = ApiHelper.GetDownloadUrl(reference);
                return new ExternalMediaContent(reference)
                {
                    RedirectUrl = downloadUrl
                };
            }

            // Download requests have already returned above, so here only equality with
            // MediaContentRequestParameters.Stream picks the binary HTTP content.
            if (parameters.Download || parameters.Equals(MediaContentRequestParameters.Stream))
            {
                return new VidispineBinaryHttpMediaContent(ApiHelper, reference);
            }
            else
            {
                return new VidispineMediaContent(ApiHelper, reference);
            }
        }

        /// <summary>
        /// Missing or unparsable storage data deletes nothing. Any failure is logged and swallowed,
        /// so removing a reference never throws to the caller.
        /// </summary>
        public void RemoveMediaContent(DbMediaContentReference reference)
        {
            try
            {
                StorageData storageData = StorageData.Parse(reference.MediaStorageValue);

                if (storageData == null)
                {
                    return;
                }

                // The item is deleted only when no Tag is recorded or when a ParentItemId is set.
                // Any other tagged value leaves the server item in place.
                if (storageData.Tag == null || storageData.ParentItemId != null)
                {
                    ApiHelper.Delete<DocumentBase>($"item/{storageData.Id}");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to remove ContentReference for id:" + reference.MediaContentReferenceId, ex);
            }
        }

        /// <summary>
        /// Only content types that ContentTypeUtil classifies as video are eligible for this
        /// storage.
        /// </summary>
        public static bool CanStoreMediaBasedOnContentType(string contentType)
        {
            return ContentTypeUtil.IsVideo(contentType);
        }

        /// <summary>
        /// Checks run cheapest first: already-Vidispine content, then content kind, then content
        /// type. Only after those does it call the server for storage capacity and license item
        /// count. A VidispineException, which GetSpecification raises when the connection fails, is
        /// logged and gives false.
        /// </summary>
        public bool CanStoreMedia(MediaContent content)
        {
            // No need to store content from VidispineMediaStorage
            if (content is VidispineMediaContent)
            {
                return true;
            }

            BinaryHttpMediaContent binaryContent = content as BinaryHttpMediaContent;
            ExternalMediaContent externalContent = content as ExternalMediaContent;

            if (binaryContent == null && externalContent == null)
            {
                return false;
            }

            if (!CanStoreMediaBasedOnContentType(content.ContentType))
            {
                return false;
            }

            try
            {
                StorageDocument specification = GetSpecification();
                VersionDocument version = GetVersion();
                // The length compared with free space comes from the upload source for binary
                // content and is computed for external content.
                long totalLength = 0;
                if (binaryContent != null)
                {
                    totalLength = binaryContent.ContentSource.TotalLength;
                }

                if (externalContent != null)
                {
                    totalLength = externalContent.CalculateTotalLength();
                }

                if (!specification.HasEnoughDiskspace(ApiHelper.Config, totalLength))
                {
                    Log.Warn($"Vidispine cannot store media: Storage {specification.Id} does not have enough storage capacity to store '{content.Name}' (MediaVersionId: {content.VersionId}).");
                    return false;
                }

                // GetVersion returns null when the server cannot be reached, and this
                // null-conditional chain turns that into a false result instead of an exception.
                if (version?.LicenseInfo?.ItemNumber == null)
                {
                    Log.Debug($"Vidispine cannot store media: Could not get version information.");
                    return false;
                }

                if (version.LicenseInfo.ItemNumber.Exceeded)
                {
                    Log.Debug($"Vidispine cannot store media: Maximum number of items are exceeded");
                    return false;
                }

                return true;
            }
            catch (VidispineException ex)
            {
                Log.Error("Connection to Vidispine failed. " + ex.Message, ex);
            }
            return false;
        }

        /// <summary>
        /// Always true; SupportsFeature reports Delete through this.
        /// </summary>
        public bool CanDeleteContent()
        {
            return true;
        }

        /// <summary>
        /// Throws only on null content or on unsupported content types. An unreachable server
        /// (including 401) makes it return quietly without storing. Binary content is handed to a
        /// background worker, so this returns before that upload finishes, while external content
        /// is stored synchronously.
        /// </summary>
        public void StoreMedia(MediaContent content)
        {
            Log.Debug("Entering StoreMedia");
            if (content == null)
            {
                throw new ArgumentNullException(nameof(content));
            }

            try
            {
                // Called only as a connectivity probe; the returned document is discarded.
                GetSpecification();
            }
            catch (VidispineException ex)
            {
                // Its not installed, includes 401.
                Log.Debug("Error connecting to vidispine", ex);
                return;
            }

            if (content is VidispineMediaContent)
            {
                return;
            }

            BinaryHttpMediaContent binaryContent = content as BinaryHttpMediaContent;
            if (binaryContent != null)
            {
                Log.Debug("Vidispine stores media");
                StoreBinaryContent(binaryContent);
            }
            else
            {
                ExternalMediaContent externalContent = content as ExternalMediaContent;
                if (externalContent != null)
                {
                    Log.Debug("Vidispine stores external content");
                    StoreExternalContent(externalContent);
                }
                else
                {
                    throw new NotSupportedException("Content of type " + content.ContentType + ":" +
                                                    content.GetType().FullName +
                                                    " cannot be stored in Vidispine");
                }
            }
        }

        /// <summary>
        /// Free space below 10 percent gives a warning. Both messages receive the used percentage
        /// (100 - percent) and the storage type id, e.g. 7 percent free gives 93 and a warning. Any
        /// exception, including a connection failure, is returned as a warning message rather than
        /// thrown.
        /// </summary>
        public StorageLicenseAgreement GetLicenseAgreement()
        {
            Log.Debug("Entering GetLicenseAgreement");
            try
            {
                var percent = GetSpecification().GetFreeSpacePercentage();
                if (percent < 10)
                {
                    return new StorageLicenseAgreement()
                    {
                        UploadLicenseMessage = string.Format(InformationMessages.UploadLicenseMessageSpaceLimit, 100 - percent, _storageTypeId),
                        MessageType = StorageLicenseAgreementMessageType.Warning
                    };
                }

                return new StorageLicenseAgreement()
                {
                    UploadLicenseMessage = string.Format(InformationMessages.UploadLicenseMessageNoLimit, 100 - percent, _storageTypeId)
                };
            }
            catch (Exception ex)
            {
                Log.Error("Error connecting to vidispine", ex);
                return new StorageLicenseAgreement()
                {
                    MessageType = StorageLicenseAgreementMessageType.Warning,
                    UploadLicenseMessage = "Error connecting to vidispine: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Always true; SupportsFeature reports BinaryRead through this.
        /// </summary>
        public bool CanReadBinaryContent()
        {
            return true;
        }

        /// <summary>
        /// Asks the server to import from the content's RedirectUrl, then polls the
        /// placeholder-import job until it reports an itemId whose original shape has a URI list.
        /// </summary>
        private void StoreExternalContent(ExternalMediaContent content)
        {
            StorageData storageData = StorageData.Parse(content.MediaStorageValue) ?? new StorageData();
            // A count of 6 or more stops the import with only a warning; 5 still proceeds.
            if (storageData.NumberOfUploadRetries > 5)
            {
                Log.Warn($"Video {content.MediaContentReferenceId} in storage {content.MediaStorageTypeId} has retried upload {storageData.NumberOfUploadRetries} times. Upload aborted.");
                return;
            }

            var parameters = new NameValueCollection
            {
                { "uri", content.RedirectUrl },
                { "storageId", ApiHelper.Config.StorageId },
                { "tag", ApiHelper.Config.ImportTag },
                { "createThumbnails", "false" }
            };

            // Sent as the JSON body of the import request, empty.
            MetaData metaData = new MetaData();

            if (!string.IsNullOrWhiteSpace(ApiHelper.Config.TranscoderResourceId))
            {
                parameters.Add("resourceId", ApiHelper.Config.TranscoderResourceId);
            }

            var result = ApiHelper.Post<JobDocument>("import", parameters, metaData, "application/json",
                "application/json");

            // An import response without a job id counts as a failed attempt and throws to the
            // caller.
            if (string.IsNullOrEmpty(result?.JobId))
            {
                storageData.NumberOfUploadRetries++;
                throw new QuasaRoException("Upload media file is completed but Vidispine is missing data. Transfer cleared and restarted.");
            }

            Log.Debug("Upload content " + content.MediaContentReferenceId + " completed.");

            JobDocument jobResult;
            do
            {
                jobResult = ApiHelper.Get<JobDocument>("job/" + result.JobId + ";type=PLACEHOLDER_IMPORT?metadata=true");
                // The body runs while the job has not yet succeeded, or once it carries an itemId.
                // A successful job without an itemId ends the loop and reaches the throw below.
                if (jobResult.JobState != JobState.Success || jobResult.Data.Any(data => data.Key == "itemId"))
                {
                    var vidispineIdData = jobResult.Data.FirstOrDefault(data => data.Key == "itemId");
                    if (vidispineIdData != null)
                    {
                        // The item counts as stored only once its "original" tag has a URI list;
                        // until then the loop sleeps and polls again.
                        var uri = ApiHelper.GetItemUriList(vidispineIdData.Value, "original");
                        if (uri != null)
                        {
                            // The new StorageData holds only the item id, so the retry count and
                            // any other parsed fields are dropped from the saved value.
                            storageData = new StorageData { Id = vidispineIdData.Value };
                            content.MediaStorageTypeId = _info.Id;
                            content.MediaStorageValue = storageData.ToJson();
                            Log.Debug("Vidispine media was stored (Status: " + jobResult.Status + ") - " + content.MediaStorageValue);

                            _mediaContentService.UpdateStoredContent(content);
                            _mediaVersionService.AddState(content.VersionId, MediaItemStates.OriginalContentStored);
                            return;
                        }

                        Log.Debug("No url retrieved, waiting a bit more.");
                    }
                    if (jobResult.JobState == JobState.Failed)
                    {
                        throw new VidispineStorageException("Could not extract the item Id from job " + jobResult.JobId + ")");
                    }
                    // Polls once per second with no upper limit; the loop ends only on success, on
                    // failure, or when the item is found.
                    Thread.Sleep(1000);
                }
            } while (jobResult.JobState != JobState.Success);

            throw new VidispineStorageException("Could not store Vidispine media (Status: " + jobResult.Status + ")");
        }

        /// <summary>
        /// Resumable chunked upload. The transfer id, byte count and last-transfer time are
        /// persisted after each step, so a later call can continue or restart the same transfer.
        /// The upload itself runs on a BackgroundWorker, and its completion handler either deletes
        /// the upload source or clears the reference for a retry.
        /// </summary>
        private void StoreBinaryContent(BinaryHttpMediaContent content)
        {
            StorageData storageData = StorageData.Parse(content.MediaStorageValue);
            if (storageData?.NumberOfUploadRetries > 5)
            {
                Log.Warn($"Video {content.MediaContentReferenceId} in storage {content.MediaStorageTypeId} has retried upload {storageData.NumberOfUploadRetries} times. Upload aborted.");
                return;
            }

            // No transfer id yet means a first attempt. The reference's current MediaStorageValue,
            // which at this stage holds the upload content id, is kept as UploadContentId, and a
            // new GUID transfer id is created with zero bytes sent.
            if (string.IsNullOrWhiteSpace(storageData?.TransferId))
            {
                storageData = UpdateStorageData(content.MediaContentReferenceId, sd =>
                {
                    if (string.IsNullOrEmpty(sd.UploadContentId))
                    {
                        sd.UploadContentId = content.MediaStorageValue;
                    }

                    sd.LastTransfer = DateTime.UtcNow;
                    sd.TransferedBytes = 0;
                    sd.TransferId = Guid.NewGuid().ToString();
                });

                // Update the Media Storage Value so we know where it is stored
                content.MediaStorageValue = storageData.ToJson();
            }
            else
            {
                // A transfer that wrote progress less than 2 minutes ago is treated as still
                // running elsewhere. For example, 90 seconds since the last chunk returns here,
                // while 3 minutes lets this call resume it.
                if (storageData.LastTransfer.HasValue)
                {
                    const int transferTimeWindowMinutes = 2;
                    TimeSpan dateDifference = DateTime.UtcNow.Subtract(storageData.LastTransfer.Value);
                    if (dateDifference.TotalMinutes < transferTimeWindowMinutes)
                    {
                        Log.Debug(
                            $"Transfer might be under progress, will not try until {transferTimeWindowMinutes} minutes has passed. {dateDifference} since last transfer");
                        return;
                    }
                }
            }

            if (string.IsNullOrEmpty(storageData.UploadContentId))
            {
                throw new QuasaRoCoreException("Missing UploadContentId for content " +
                                                      content.MediaContentReferenceId);
            }

            // The upload source is read through this id inside the worker and deleted or released
            // by the completion handler.
            var uploadContentId = new UploadContentId(storageData.UploadContentId);
            IUpload upload = IVObjectFactory.GetInstance<IUpload>();
            // Exceptions thrown in DoWork do not reach the caller of StoreBinaryContent; they
            // arrive as args.Error in RunWorkerCompleted below.
            var worker = new BackgroundWorker();
            worker.DoWork += (sender, args) =>
            {
                // A recorded item id means a previous run finished. Throwing here routes through
                // the error branch of the completion handler.
                if (!string.IsNullOrEmpty(storageData.Id))
                {
                    throw new QuasaRoCoreException("Upload of media " + content.MediaContentReferenceId +
                                                      " is already completed and has a vidispineId " +
                                                      storageData.Id);
                }

                // Resumes from the byte count persisted after the last successful chunk.
                long index = storageData.TransferedBytes;

                TransferDocument transfer = null;
                try
                {
                    // A 404 leaves transfer null, which restarts from byte 0 under the same
                    // transfer id.
                    transfer = ApiHelper.Get<TransferDocument>("transfer/" + storageData.TransferId);
                }
                catch (VidispineNotFoundApiException)
                {
                    // 404 means its non existant
                }

                if (transfer != null)
                {
                    Log.Debug(
                        $"Found vidispine transfer State: {transfer.State}, Priority: {transfer.Priority}, Transferred: {transfer.Transferred},FileId: {transfer.FileId}, TransferId:{storageData.TransferId}");
                    // The server holding more bytes than recorded means the data may not match, so
                    // a new transfer id is issued and the upload restarts from 0 with one more
                    // retry counted. For example, 4 MB recorded and 6 MB on the server gives a
                    // fresh transfer starting at 0.
                    if (transfer.Transferred > index)
                    {
                        Log.Debug(
                            $"Transfer have received more data ({transfer.Transferred}) than we have sent ({index}). Needs to restart transfer");
                        storageData = UpdateStorageData(content.MediaContentReferenceId, sd =>
                        {
                            sd.LastTransfer = null;
                            sd.TransferedBytes = 0;
                            sd.TransferId = Guid.NewGuid().ToString();
                            sd.NumberOfUploadRetries++;
                        });
                        index = 0;
                    }
                    else
                    {
                        switch (transfer.State)
                        {
                            case "FINISHED_PART":
                            case "WAITING":
                            case "FINISHED":
                                // The server holding fewer bytes than recorded rewinds to the
                                // server's count. For example, 10 MB recorded and 8 MB received
                                // resumes at 8 MB.
                                if (transfer.Transferred < index)
                                {
                                    Log.Warn(
                                        $"Transfer document has received less bytes ({transfer.Transferred}) than noted {index}, resetting to {transfer.Transferred}");
                                    index = transfer.Transferred;
                                }
                                break;
                            case "TRANSFERRING":
                                // Returning here ends the background work as cancelled, so the
                                // completion handler leaves the upload to the other job.
                                Log.Warn($"Transfer is under progress by another job, ignoring");
                                args.Cancel = true;
                                return;
                            case "ABORTED":
                            case "FAILED":
                                Log.Warn($"Transfer is aborted or failed, restarting");
                                // Aborted, failed and unrecognised states resend from byte 0 but
                                // keep the current transfer id.
                                index = 0;
                                break;
                            default:
                                Log.Warn($"Unknown transfer state {transfer.State}, restarting");
                                index = 0;
                                break;
                        }
                    }
                }
                else
                {
                    Log.Debug($"No transfer with id {storageData.TransferId} where found, restarting transfer");
                    index = 0;
                }

                using (IMediaContentSource externalContentSource =
                    upload.Read(uploadContentId, content.MediaContentReferenceId, null, MediaContentRequestFormat.Stream))
                {
                    // Every chunk carries the same transferId, which ties the separate import/raw
                    // posts to one transfer on the server.
                    var parameters = new NameValueCollection
                    {
                        {"storageId", ApiHelper.Config.StorageId},
                        {"filename", content.Name},
                        {"tag", ApiHelper.Config.ImportTag},
                        {"thumbnails", "false"},
                        {"transferId", storageData.TransferId}
                    };

                    if (!string.IsNullOrWhiteSpace(ApiHelper.Config.TranscoderResourceId))
                    {
                        parameters.Add("resourceId", ApiHelper.Config.TranscoderResourceId);
                    }

                    JobDocument jobResult;
                    long length = externalContentSource.TotalLength;
                    // size stays at the total length, while index is rewritten before each post to
                    // tell the server where this chunk starts.
                    var headers = new Dictionary<string, string>
                    {
                        {"size", length.ToString()},
                        {"index", index.ToString()},
                    };
                    using (Stream originalStream = externalContentSource.GetStream())
                    {
                        do
                        {
                            // Each chunk is the remaining bytes capped at MaxContentLength. For
                            // example, 25 MB with a 10 MB cap is sent as 10, 10 and 5 MB. When
                            // index is already at or past the end, as after resuming a finished
                            // transfer, the last byte is sent again so the server still gets one
                            // post.
                            long chunkLength = Math.Min(length - index, ApiHelper.Config.MaxContentLength);
                            if (chunkLength < 1)
                            {
                                Log.Debug(
                                    $"Requesting last byte again since index ({index}) has passed EOF ({length})");
                                chunkLength = 1;
                                index = length - 1;
                            }

                            // Exposes only bytes index to index+chunkLength-1 of the source stream
                            // as the request body.
                            var contentStream = new PartialStream(originalStream, index, chunkLength);

                            headers["index"] = index.ToString();
                            Log.Debug(
                                $"Upload content {content.MediaContentReferenceId} index: {index} size: {length} length: {chunkLength}");
                            jobResult = ApiHelper.Post<JobDocument>("import/raw", parameters,
                                contentStream, "application/octet-stream",
                                "application/json", headers);

                            // Once a post returns a job id, the transfer document is checked.
                            // FINISHED ends the loop without advancing or persisting index.
                            if (!string.IsNullOrWhiteSpace(jobResult?.JobId))
                            {
                                transfer =
                                    ApiHelper.Get<TransferDocument>("transfer/" + storageData.TransferId);
                                Log.Debug("import/raw returned job id " + jobResult.JobId +
                                          ", transfer document returned status " + transfer.State);
                                // If "State": "FINISHED" its done
                                if (transfer.State == "FINISHED")
                                {
                                    break;
                                }
                            }

                            // Progress is persisted after each chunk, and LastTransfer feeds the
                            // 2-minute check on the next call. finalIndex gives the lambda a copy
                            // of the advanced index.
                            index += chunkLength;
                            long finalIndex = index;

                            storageData = UpdateStorageData(content.MediaContentReferenceId, sd =>
                            {
                                sd.LastTransfer = DateTime.UtcNow;
                                sd.TransferedBytes = finalIndex;
                            });

                            // Keep on feeding data
                        } while (index < length);

                        // If the last post returned no job id, the transfer is cleared so the next
                        // attempt starts with a new id. A retry is counted, and the throw sends
                        // the worker to its error branch.
                        if (string.IsNullOrEmpty(jobResult?.JobId))
                        {
                            // Transfer is no longer valid on the server, but we could have copied data that is uncorrect
                            // to vidispine. Must clear that data and restart with new id
                            storageData = UpdateStorageData(content.MediaContentReferenceId, sd =>
                            {
                                sd.TransferId = null;
                                sd.LastTransfer = null;
                                sd.TransferedBytes = 0;
                                sd.NumberOfUploadRetries++;
                            });

                            throw new QuasaRoException(
                                "Upload media file is completed but Vidispine is missing data. Transfer cleared and restarted.");
                        }

                        Log.Debug("Upload content " + content.MediaContentReferenceId + " completed.");
                    }

                    // Runs still inside the worker, so a failed or itemless job also ends up as
                    // args.Error.
                    CheckUploadStatus(content, jobResult);
                }
            };

            // Set before the worker starts. The error branch sets it back to None so the upload
            // can be handled again.
            upload.SetStorageUploadHandleType(uploadContentId, StorageUploadHandleTypes.HandledByAWorkerProcess);

            // On error, the storage type is cleared on the reference, the OriginalContentStored
            // state is removed, and the upload handling is reset, each in its own try so one
            // failure does not skip the others. A cancelled run (another job transferring) keeps
            // the upload source. Only a run that completed without error or cancellation deletes
            // it.
            worker.RunWorkerCompleted += (sender, args) =>
            {
                if (args.Error != null)
                {
                    Log.Error(
                        "Error during import/raw for refId " + content.MediaContentReferenceId +
                        ". Clearing storage info to retry upload.", args.Error);

                    try
                    {
                        // Clear storage info so we can try uploading again
                        var reference =
                            _mediaContentService.GetDbMediaContentReference(content.MediaContentReferenceId);
                        Log.Debug(
                            $"Changing MediaStorageTypeId from {reference.MediaStorageTypeId} to null");
                        reference.MediaStorageTypeId = null;
                        _mediaContentService.UpdateReference(reference);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error when setting MediaStorageTypeId to null for failed vidispine upload", ex);
                    }

                    try
                    {
                        Log.Debug($"Removing OriginalContentStored State from version {content.VersionId}");
                        _mediaVersionService.RemoveState(content.VersionId, MediaItemStates.OriginalContentStored);
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Error when setting state for version {content.VersionId}", ex);
                    }

                    try
                    {
                        upload.SetStorageUploadHandleType(uploadContentId, StorageUploadHandleTypes.None);
                    }
                    catch (Exception)
                    {
                        // A null is passed as the exception here, so the caught error itself is
                        // not logged.
                        Log.Error($"Error when SetIsHandledByStorage for {uploadContentId}", null);
                    }
                }
                else if (!args.Cancelled)
                {
                    upload.Delete(uploadContentId);
                }
            };

            worker.RunWorkerAsync();

        }

        /// <summary>
        /// Read-modify-write on the stored database reference, not on the in-memory content. A
        /// missing or unparsable value starts from an empty StorageData. The modified instance is
        /// returned so callers can replace their local copy with what was saved.
        /// </summary>
        private StorageData UpdateStorageData(string mediaContentReferenceId, Action<StorageData> modifyAction)
        {
            DbMediaContentReference reference = _mediaContentService.GetDbMediaContentReference(mediaContentReferenceId);

            StorageData storageData = StorageData.Parse(reference.MediaStorageValue) ?? new StorageData();

            modifyAction(storageData);

            // Update reference
            reference.MediaStorageValue = storageData.ToJson();
            _mediaContentService.UpdateReference(reference);

            return storageData;
        }

        /// <summary>
        /// Polls the raw-import job every pollTime milliseconds (default 1000) for an itemId,
        /// saving it as the content's storage value. It throws if the job fails or succeeds without
        /// one.
        /// </summary>
        private void CheckUploadStatus(MediaContent content, JobDocument jobResult, int pollTime = 1000)
        {
            JobDocument result;
            do
            {
                // The same entry and exit rules as the placeholder-import poll apply, but here the
                // itemId is accepted without checking for an original-shape URI.
                result = ApiHelper.Get<JobDocument>("job/" + jobResult.JobId + ";type=RAW_IMPORT?metadata=true");
                // The item id is looked for while the job is unfinished, and also in a job that
                // is already FINISHED, as it may be on the first poll.
                if (result.JobState != JobState.Success || result.Data.Any(data => data.Key == "itemId"))
                {
                    var vidispineIdData = result.Data.FirstOrDefault(data => data.Key == "itemId");
                    if (vidispineIdData != null)
                    {
                        // Like the external path, the stored value keeps only the item id.
                        var vidispineMediaStorageValue = new StorageData { Id = vidispineIdData.Value };
                        content.MediaStorageValue = vidispineMediaStorageValue.ToJson();

                        Log.Debug("Vidispine media was stored (Status: " + result.Status + ") - " + content.MediaStorageValue);

                        _mediaContentService.UpdateStoredContent(content);
                        _mediaVersionService.AddState(content.VersionId, MediaItemStates.OriginalContentStored);

                        return;
                    }
                    if (result.JobState == JobState.Failed)
                    {
                        throw new VidispineStorageException("Could not extract the item Id from job " + result.JobId + ")");
                    }
                    Thread.Sleep(pollTime);
                }
            } while (result.JobState != JobState.Success);

            throw new VidispineStorageException("Could not store Vidispine media (Status: " + result.Status + ")");
        }

        /// <summary>
        /// Only WebException is wrapped into VidispineException, which CanStoreMedia and StoreMedia
        /// treat as "Vidispine unreachable"; other exceptions pass through unchanged.
        /// </summary>
        public StorageDocument GetSpecification()
        {
            try
            {
                return ApiHelper.Get<StorageDocument>("storage/" + ApiHelper.Config.StorageId);
            }
            catch (WebException ex)
            {
                throw new VidispineException("Could not establish a connection to Vidispine when retrieving storage information: " + ApiHelper.Config.StorageId + ". Error:" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns null instead of throwing on a WebException, so callers must handle null, as
        /// CanStoreMedia does.
        /// </summary>
        public VersionDocument GetVersion()
        {
            try
            {
                return ApiHelper.Get<VersionDocument>("version");
            }
            catch (WebException ex)
            {
                Log.Warn("Could not establish a connection to Vidispine.", ex);
            }
            return null;
        }

        /// <summary>
        /// Returns null for content that is not the original format or not stored by this plugin,
        /// but an empty list when that content has no storage data or the item cannot be read.
        /// Dimensions and bitrates come from the first shape, with item metadata fields as fallback
        /// or extras.
        /// </summary>
        public IList<RawMetadata> ReadMetadata(MediaContent content)
        {
            if (content.MediaFormatId != _mediaFormatService.OriginalFormat.Id)
            {
                return null;
            }
            if (content.MediaStorageTypeId != _info.Id)
            {
                return null;
            }
            var metaDataItems = new List<RawMetadata>();

            StorageData storageData = StorageData.Parse(content.MediaStorageValue);
            if (storageData == null)
            {
                return metaDataItems;
            }

            Log.Debug("Reading meta data for item '" + storageData.Id + "'");

            ItemDocument itemDocument;
            try
            {
                // Requests the shape and metadata of the item's original tag in one call. Any
                // failure is logged and treated as no item.
                itemDocument = ApiHelper.Get<ItemDocument>("item/" + storageData.Id + "?content=shape,metadata&tag=original");
            }
            catch (Exception ex)
            {
                Log.Warn("Cannot read metadata from item", ex);
                itemDocument = null;
            }


            if (itemDocument == null)
            {
                Log.Debug("Didn't find any meta data for the item");
                return metaDataItems;
            }

            // Zero here means the video component gave no size, which lets originalWidth and
            // originalHeight below fill it in.
            uint imageWidth = 0;
            uint imageHeight = 0;

            if (itemDocument.Shapes == null || itemDocument.Shapes.Count == 0)
            {
                Log.Debug("The item does not contain any shapes");
            }
            else
            {
                var shape = itemDocument.Shapes.First();
                if (shape != null)
                {
                    // Only the first shape and its first audio and video components are read.
                    // A shape without either has no such list, or an empty one.
                    var audio = shape.AudioComponent?.FirstOrDefault();
                    if (audio != null)
                    {
                        metaDataItems.AddIntegerMetadata((int) audio.Bitrate, "audioBitrate",
                            MetadataDefinitionTypes.System);
                    }

                    var video = shape.VideoComponent?.FirstOrDefault();
                    if (video != null)
                    {
                        imageWidth = video.Resolution.Width;
                        imageHeight = video.Resolution.Height;
                        metaDataItems.AddIntegerMetadata((int) video.Bitrate, "videoBitrate",
                            MetadataDefinitionTypes.System);

                        var rotation = video.Metadata?.FirstOrDefault(m => m.Key == "rotate");
                        if (rotation != null)
                        {
                            // Quarter-turn values swap the dimensions. For example, 1920x1080 with
                            // rotate 90 is reported as 1080x1920, while 180 leaves it unchanged. A
                            // value that does not parse leaves rotationProp at 0, and that 0 is
                            // what gets recorded.
                            if (int.TryParse(rotation.Value, out var rotationProp))
                            {
                                if (rotationProp == -90 || rotationProp == 90 || rotationProp == 270)
                                {
                                    // Rotate 90 degrees, need to swap width and height
                                    (imageWidth, imageHeight) = (imageHeight, imageWidth);
                                }
                            }
                            
                            metaDataItems.AddIntegerMetadata(rotationProp, "rotate",
                                MetadataDefinitionTypes.System);

                        }
                        metaDataItems.AddIntegerMetadata((int) imageWidth, "ImageWidth",
                            MetadataDefinitionTypes.System);
                        metaDataItems.AddIntegerMetadata((int) imageHeight, "ImageHeight",
                            MetadataDefinitionTypes.System);
                    }
                }
            }
            if (itemDocument.MetaData != null)
            {
                // Only the whole-item span from -INF to +INF is read. Without it, the
                // shape-derived values collected so far are returned.
                var timeSpan = itemDocument.MetaData.TimeSpan.FirstOrDefault(t => t.Start == "-INF" && t.End == "+INF");
                if (timeSpan == null)
                {
                    Log.Debug("Didn't find any whole item meta data timespan for the item");
                    return metaDataItems;
                }

                foreach (var field in timeSpan.Field)
                {
                    // Only the first value of each field is used; fields without values are
                    // skipped.
                    var value = field.Value.FirstOrDefault();
                    if (value != null)
                    {
                        try
                        {
                            switch (field.Name)
                            {
                                case "originalWidth":
                                    // The metadata field fills ImageWidth only when the video
                                    // component did not already give a width, so a
                                    // rotation-corrected size is not overwritten. The same rule
                                    // applies to height below.
                                    if (imageWidth == 0)
                                    {
                                        metaDataItems.AddIntegerMetadata(ApiHelper.Config, value.StringValue, "ImageWidth",
                                            MetadataDefinitionTypes.System);
                                    }
                                    break;
                                case "originalHeight":
                                    if (imageHeight == 0)
                                    {
                                        metaDataItems.AddIntegerMetadata(ApiHelper.Config, value.StringValue, "ImageHeight",
                                            MetadataDefinitionTypes.System);
                                    }
                                    break;
                                case "durationSeconds":
                                    metaDataItems.AddDecimalMetadata(ApiHelper.Config, value.StringValue, "Duration",
                                        MetadataDefinitionTypes.System);
                                    break;
                                // These fields are stored as strings under their own field names;
                                // fields not listed are ignored.
                                case "originalFormat":
                                case "itemId":
                                case "originalAudioCodec":
                                case "originalVideoCodec":
                                case "mediaType":
                                case "durationTimeCode":
                                    metaDataItems.AddStringMetadata(value.StringValue, field.Name,
                                        MetadataDefinitionTypes.System);
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A field that fails to parse is logged and skipped, and the remaining
                            // fields are still read.
                            Log.Warn("Error parsing meta data field '" + field.Name + "'", ex);
                        }
                    }
                }
            }

            return metaDataItems;
        }

        /// <summary>
        /// Delete and BinaryRead come from their methods, both currently true. Delivery is always
        /// supported, and every other feature is reported as unsupported.
        /// </summary>
        public bool SupportsFeature(MediaStorageFeature feature)
        {
            switch (feature)
            {
                case MediaStorageFeature.Delete:
                    return CanDeleteContent();
                case MediaStorageFeature.BinaryRead:
                    return CanReadBinaryContent();
                case MediaStorageFeature.Delivery:
                    return true;
                default:
                    return false;
            }
        }

        public override string ToString()
        {
            // Depends on Load having set ApiHelper; before that, ApiHelper is null and this call
            // throws.
            return ApiHelper.Config.BaseUrl + " storageId " + ApiHelper.Config.StorageId;
        }
    }
}

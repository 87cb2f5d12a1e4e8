/*
 * Moves original-format media from an Azure Media Services storage to a Play storage as new
 * versions of the same media items. Execute checks both storages by id and exact type name and
 * requires the target to hold the top priority. It then selects the original-format references of
 * undeleted items, optionally narrowed by item ids, version ids and a record cap. For each current
 * version it uploads the source blob and stores it as a new version, then polls PostStorageUpdates
 * every two seconds until the Play asset is complete. That method copies subtitles, makes the new
 * version current and removes the old one through RemoveVersion. Counters live on the
 * configuration object, which is written back to the job logger after every item.
 */
using QuasaRo.Abstractions;
using QuasaRo.Common.Services;
using QuasaRo.Common;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using System;
using System.IO;
using System.Linq;
using QuasaRo.Core.Jobs;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.AzureMediaServices;
using QuasaRo.Common.Serialization;
using System.Collections.Generic;
using Lantavan.Plus.Play.Common;
using Lantavan.Plus.Play.Common.Data;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib;
using IMediaVersionService = QuasaRo.Core.Common.Services.IMediaVersionService;

namespace QuasaRo.Core.Lantavan.Play.Jobs
{
    /// <summary>
    /// Runs as a batch job whose settings and running counters are the same
    /// MigrateAzureMediaToPlayBatchJobConfiguration instance.
    /// </summary>
    public class MigrateAzureMediaToPlayBatchJob : BatchJob<MigrateAzureMediaToPlayBatchJobConfiguration>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MigrateAzureMediaToPlayBatchJob));

        /// <summary>
        /// Leaves null, empty and rooted paths unchanged. A "~" path resolves against the web root
        /// when an HttpContext exists, otherwise against the AppDomain base directory. Any other
        /// relative path resolves against the executing assembly's folder. Example: "~/tmp/mig"
        /// becomes "tmp\mig" and, with base "C:\app\", yields "C:\app\tmp\mig".
        /// </summary>
        private static string ExpandPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            if (Path.IsPathRooted(path)) return path; /* e:\test...*/
            if (path.StartsWith("~"))
            {
                string relativePath = path.Substring(1);
                relativePath = relativePath.Replace("/", "\\");
                // Path.Combine returns the second argument alone when it is rooted, so a leading
                // separator would discard the application path.
                if (relativePath.StartsWith("\\")) relativePath = relativePath.Substring(1);
                var physicalApplicationPath = System.Web.HttpContext.Current != null ? System.Web.HttpContext.Current.Server.MapPath("~/") : AppDomain.CurrentDomain.BaseDirectory;
                if (!physicalApplicationPath.EndsWith("\\")) physicalApplicationPath += "\\";
                return Path.GetFullPath(Path.Combine(physicalApplicationPath, relativePath));
            }

            /* relative */
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? throw new QuasaRoConfigurationException("Cannot calculate absolute url for GhostScriptPath " + path + ". Please provide an absolute path instead"), path));
        }

        /// <summary>
        /// Deletes the configured migration temp folder and everything in it, and does nothing when
        /// the setting is blank or the folder does not exist.
        /// </summary>
        private static void CleanTempPath()
        {
	        var tmpPath = ApplicationSettings.Instance.MigrationJobTempFolder;
            tmpPath = ExpandPath(tmpPath);
	        if (string.IsNullOrWhiteSpace(tmpPath)) return;
	        if (!Directory.Exists(tmpPath)) return;
	        
	        Directory.Delete(tmpPath, true);
	        Log.Debug("Temp path cleaned");
        }

        /// <summary>
        /// Services are resolved from the container when the job object is constructed, one
        /// instance per job.
        /// </summary>
        private readonly IMediaVersionService _mediaVersionService = IVObjectFactory.GetInstance<IMediaVersionService>();
        private readonly QuasaRo.Core.Common.Services.IMediaContentService _mediaContentService = IVObjectFactory.GetInstance<QuasaRo.Core.Common.Services.IMediaContentService>();
        private readonly IUploadService _uploadService = IVObjectFactory.GetInstance<IUploadService>();
        private readonly IMediaContentRepository _mediaContentRepository = IVObjectFactory.GetInstance<IMediaContentRepository>();
        private readonly IMediaVersionRepository _mediaVersionRepository = IVObjectFactory.GetInstance<IMediaVersionRepository>();
        private readonly IApplicationInstanceCache _applicationInstanceCache = IVObjectFactory.GetInstance<IApplicationInstanceCache>();

        /// <summary>
        /// Returns a one-line summary built from the configuration counters. Errors in storage
        /// lookup or validation throw before any item is touched.
        /// </summary>
        public override string Execute(IBatchJobLogger logger, ICancellationToken cancellationToken)
        {
	        // Clears leftovers from earlier runs before any item is processed.
	        CleanTempPath();
	        var sourceMediaStorage = _applicationInstanceCache.ActiveMediaStorages.FirstOrDefault(m => m.Id == Configuration.FromAzureMediaStorageId);
            if (sourceMediaStorage == null)
            {
                throw new QuasaRoCoreException($"Cannot find Source MediaStorage plugin with id {Configuration.FromAzureMediaStorageId}");
            }
            // The comparison is an exact string match on the assembly-qualified type name, so any
            // other spelling of the same type is rejected.
            const string expectedAzureMediaStorageTypeName = "QuasaRo.Core.AzureMediaServices.MediaServiceStorage,QuasaRo.Core.AzureMediaServices";
            if (sourceMediaStorage.TypeName != expectedAzureMediaStorageTypeName)
            {
                throw new QuasaRoCoreException("Source media storage is not an azure media storage. Expected " + expectedAzureMediaStorageTypeName + " but was " + sourceMediaStorage.TypeName);
            }

            var targetMediaStorage = _applicationInstanceCache.ActiveMediaStorages.FirstOrDefault(m => m.Id == Configuration.ToPlayStorageId);
            if (targetMediaStorage == null)
            {
                throw new QuasaRoCoreException($"Cannot find Target MediaStorage plugin with id {Configuration.ToPlayStorageId}");
            }
            const string expectedPlayMediaStorageTypeName = "QuasaRo.Core.Lantavan.Play.LantavanPlayStorage,QuasaRo.Core.Lantavan.Play";
            if (targetMediaStorage.TypeName != expectedPlayMediaStorageTypeName)
            {
                throw new QuasaRoCoreException($"Target media storage is not a play media storage. Expected {expectedPlayMediaStorageTypeName} but was {targetMediaStorage.TypeName}");
            }

            // ensure target storage has highest priority 
            var maxMediaStoragePriorty = _applicationInstanceCache.ActiveMediaStorages.Select(x => x.Priority.GetValueOrDefault()).Max();
            // Null priorities count as 0, and only a strictly lower priority is rejected. Example:
            // active priorities 5, null and 5 (target) give a maximum of 5, and the target passes.
            if (targetMediaStorage.Priority.GetValueOrDefault() < maxMediaStoragePriorty)
            {
	            throw new QuasaRoCoreException(
		            $"Play media storage {Configuration.ToPlayStorageId} with priority {targetMediaStorage.Priority.GetValueOrDefault()} has lower priority than the current highest priority storage {maxMediaStoragePriorty}. Target storage must have highest priority.");
            }

	        // The source config is parsed as Azure Media Services settings, while the target
	        // config is deserialized from JSON into Play settings.
	        var azureMediaServiceHelper = MediaServiceHelperV3.Create(MediaServiceConfiguration.Parse(sourceMediaStorage.Config));
	        var playServiceHelper = LantavanPlayHelper.Create(JsonConverter.Default.Deserialize<LantavanPlayConfiguration>(targetMediaStorage.Config));
	        
	        // Find all media azure media contents needing migration

	        var azureMediaServerMediaContentReferences = _mediaContentRepository.GetMediaContentReferencesInStore(
		        new GetMediaContentReferencesInStoreRequest
		        {
			        MediaStorageTypeId = Configuration.FromAzureMediaStorageId,
			        PopulateMediaVersion = true
		        });
			
	        // Only references in the original format are migrated; derived formats are ignored.
	        azureMediaServerMediaContentReferences = azureMediaServerMediaContentReferences.Where(r => r.MediaFormatId == _applicationInstanceCache.OriginalFormat.Id).ToList();
	        
	        // Reading MediaItem here depends on PopulateMediaVersion = true in the request above.
	        azureMediaServerMediaContentReferences = azureMediaServerMediaContentReferences.Where(r => !r.MediaVersion.MediaItem.Deleted).ToList();

	        // A null or empty id array means no filter. When both item and version ids are given,
	        // a reference must match both.
	        if (Configuration.MediaItemId != null && Configuration.MediaItemId.Length > 0)
	        {
		        azureMediaServerMediaContentReferences = azureMediaServerMediaContentReferences.Where(r => Configuration.MediaItemId.Contains(r.MediaVersion.MediaItemId)).ToList();
	        }

	        if (Configuration.MediaVersionId != null && Configuration.MediaVersionId.Length > 0)
	        {
		        azureMediaServerMediaContentReferences = azureMediaServerMediaContentReferences.Where(r => Configuration.MediaVersionId.Contains(r.VersionId)).ToList();
	        }

	        // The cap applies after all filters, in repository order. Example: 500 matches with
	        // MaxNoOfRecords 100 keeps the first 100, and 0 or a negative value keeps all.
	        if (Configuration.MaxNoOfRecords > 0)
	        {
		        azureMediaServerMediaContentReferences = azureMediaServerMediaContentReferences.Take(Configuration.MaxNoOfRecords).ToList();
	        }

	        for (var index = 0; index < azureMediaServerMediaContentReferences.Count; index++)
	        {
		        // This check is outside the per-item try, so cancellation here ends Execute with
		        // an exception.
		        cancellationToken.ThrowIfCancellationRequested();
				var reference = azureMediaServerMediaContentReferences[index];
		        // Counted before any work, so skipped and failed items are included.
		        Configuration.ItemsProcessed += 1;
		        string localTempFile = null;
		        try
		        {
			        Log.Debug(
				        $"Processing content {reference.MediaContentReferenceId} ver: {reference.MediaVersion} format: {reference.MediaFormatId}");

                    // Find version
                    var version = _mediaVersionRepository.Get(reference.VersionId, true);

			        // Only copy current version
			        if (version.Id != version.MediaItem.CurrentVersionId)
			        {
				        // A non-current version is never copied. It is only removed when removal
				        // is enabled, and the finally block still reports progress.
				        Log.Debug("Ignoring not current version");
				        RemoveVersion(version.Id);
				        continue;
			        }

			        // Download original 
			        Log.Debug($"Downloading original media: {version.MediaItemId} ({reference.VersionId}) {reference.Name} {reference.ContentType}");

			        // If the service returns anything other than ExternalMediaContent, the cast
			        // yields null and the item ends up in the warning path below.
			        var externalMediaContentReference = _mediaContentService.GetMediaContent(reference, new MediaContentRequestParameters(MediaContentRequestFormat.ExternalStorage)) as ExternalMediaContent;
			        if (externalMediaContentReference == null) throw new QuasaRoCoreException($"No external content found for version {reference.VersionId} and original format {_applicationInstanceCache.OriginalFormat.Id}");

			        Log.Debug("Retrieved download url:  " + externalMediaContentReference.RedirectUrl);

			        // In report-only mode only the download URL is resolved; no upload, version or
			        // removal happens.
			        if (!Configuration.ReportOnly)
			        {
				        // The upload is created directly from the source blob URL, and its token
				        // is what StoreContentAsNewVersion consumes.
				        var uploadToken = IVObjectFactory.GetInstance<IUpload>().CreateFromBlobStorage(new Uri(externalMediaContentReference.RedirectUrl)).ToString();

				        Log.Debug($"Uploaded original media:{uploadToken} {version.MediaItemId} ({reference.VersionId}) {reference.Name} {reference.ContentType}");

                        var newVersion = _mediaContentService.StoreContentAsNewVersion(uploadToken, reference.Name, reference.ContentType, version.MediaItemId);
				        
                        // Copy some metadata
                        _mediaVersionRepository.Update(newVersion.Id, ver =>
                        {
                            // Keeps the source version's creation time and author on the copy
                            // instead of the migration run's values.
                            ver.Created = version.Created;
                            ver.CreatedBy = version.CreatedBy;
                        });

				        // PapirlyPlayStorage cannot retrieve current original when current version is not complete.
				        bool postStorageSuccess;
				        // The loop ends only when PostStorageUpdates returns true, throws, or
				        // cancellation is requested.
				        do
				        {
					        // Checked on every poll so a long wait for the Play asset can be
					        // interrupted; the exception raised here falls to the per-item catch
					        // below.
					        cancellationToken.ThrowIfCancellationRequested();
					        // Wait for state to change to complete
					        System.Threading.Thread.Sleep(2000);
					        try
					        {
						        postStorageSuccess = PostStorageUpdates(reference, newVersion.Id, azureMediaServiceHelper, playServiceHelper);
					        }
					        catch (System.Exception)
					        {
						        // Deletes the half-migrated new version so the item does not keep
						        // it, then rethrows to the per-item catch.
						        _mediaVersionRepository.Delete(newVersion.Id);
						        throw;
					        }
				        } while (!postStorageSuccess);
			        }
		        }
		        catch (System.Exception e)
		        {
			        // A failed item is logged and counted as a warning, and the loop moves on to
			        // the next reference.
			        var message = $"Failed to migrate content {reference.MediaContentReferenceId} ({reference.VersionId})";
			        Log.Warn(message, e);
			        Configuration.IssuedWarnings += 1;
		        }
		        finally
		        {
			        if (localTempFile != null && File.Exists(localTempFile))
			        {
				        File.Delete(localTempFile);
			        }

			        // Log status
			        var percentageCompleted = (int)(100.0 * (index + 1) / azureMediaServerMediaContentReferences.Count);
			        logger.UpdateProgress(percentageCompleted , $"Processed content version {reference.VersionId}");
			        try
			        {
				        // Writes the updated counters back as the job config; a failure here is
				        // only logged so it cannot stop the run.
				        logger.UpdateConfig(SerializeConfiguration());
			        }
			        catch (System.Exception e)
			        {
				        Log.Warn("Failed to update config", e);
			        }
		        }
	        }

            return $"Items processed: {Configuration.ItemsProcessed}, copied: {Configuration.ItemsCopied}, removed: {Configuration.ItemsRemoved}, Warnings: {Configuration.IssuedWarnings}";
        }

        /// <summary>
        /// Copies subtitles to the new version, makes it current and removes the source version
        /// </summary>
        /// <returns>false if the new version is not yet completely stored</returns>
        private bool PostStorageUpdates(DbMediaContentReference sourceOriginalReference, int newVersionId, MediaServiceHelperV3 azureMediaServiceHelper, LantavanPlayHelper playServiceHelper)
        {
	        // Reloaded on every poll so the latest State flags are seen.
	        var newVersion = _mediaVersionRepository.Get(newVersionId, populateMediaItem: false);

	        // State is a flag set; only the OriginalContentStored bit is tested.
	        if ((newVersion.State & MediaItemStates.OriginalContentStored) == 0)
	        {
		        // The original is not stored yet; the caller sleeps and calls again.
		        return false;
	        }

	        // Reads the new version's original-format reference, whose storage value holds the
	        // Play asset id.
	        var newVersionNewOriginalReference = _mediaContentRepository.GetMediaContentReferenceRaw(newVersionId, _applicationInstanceCache.OriginalFormat.Id);
	        var newVersionNewOriginalReferenceStorageValue = newVersionNewOriginalReference.MediaStorageValue;
	        if (string.IsNullOrWhiteSpace(newVersionNewOriginalReferenceStorageValue))
	        {
		        throw new QuasaRoCoreException($"No storage value found for version {newVersionId} {newVersionNewOriginalReference.MediaContentReferenceId}");
	        }

	        // Only a value starting with '{' is accepted as a JSON Play storage value.
	        if (newVersionNewOriginalReferenceStorageValue[0] != '{')
	        {
		        throw new QuasaRoCoreException("MediaStorageValue is not a json object. " + newVersionNewOriginalReferenceStorageValue + " " + newVersionNewOriginalReference.MediaContentReferenceId);
	        }

	        var playStorageValue = JsonConverter.Default.Deserialize<LantavanPlayStorageValue>(newVersionNewOriginalReference.MediaStorageValue);
	        var asset = playServiceHelper.GetAsset(playStorageValue.AssetId);
	        // just double check that upload has succeded
	        if (!string.IsNullOrWhiteSpace(asset.UploadBlobName))
	        {
		        return false;
	        }
	        // The asset counts as finished only when both upload names are blank and
	        // OriginalBlobName is set; any other combination returns false and is polled again.
	        if (!string.IsNullOrWhiteSpace(asset.UploadContainerName))
	        {
		        return false;
	        }
	        if (string.IsNullOrWhiteSpace(asset.OriginalBlobName))
	        {
		        return false;
	        }

	        // Upload subtitles
	        var subtitles = GetSubtitles(sourceOriginalReference, azureMediaServiceHelper);
	        // Subtitles are read from the source Azure reference, not the new one.
	        if (subtitles.Count > 0)
	        {
		        foreach (var subtitle in subtitles)
		        {
			        // Language, kind and label come from the auxiliary properties "srclang",
			        // "kind" and "label", and the kind text is parsed into PlayTextTrackKind.
			        var playSubtitle = new PlayStoreTextTrackRequest
			        {
				        Key = subtitle.Key,
				        Language = subtitle.Properties["srclang"],
                        Kind = (PlayTextTrackKind)EnumUtil.ParseValidEnum(typeof(PlayTextTrackKind), subtitle.Properties["kind"]),
				        Name = subtitle.Properties["label"],
				        FileContent = subtitle.Data
                    };
			        try
			        {
				        playServiceHelper.Client.StoreTextTrack(playStorageValue.AssetId, playSubtitle);
			        }
			        catch (ApiErrorException e)
			        {
				        // Rethrown so the caller's catch deletes the new version.
				        Log.Error("Failed to store text track to play for asset " + playStorageValue.AssetId + ".", e);
				        throw;
			        }
		        }
	        }

	        // The version is made current only after all text tracks are stored, and it is counted
	        // as copied before the old one is removed.
	        _mediaVersionService.SetCurrent(newVersionId);
	        Configuration.ItemsCopied += 1;
	        try
	        {
		        // A removal failure does not undo the copy: it is counted as a warning and true is
		        // still returned, so polling stops.
		        RemoveVersion(sourceOriginalReference.VersionId);
	        }
	        catch (System.Exception e)
	        {
		        Log.Warn($"Failed to remove version {sourceOriginalReference.VersionId}", e);
		        Configuration.IssuedWarnings += 1;
	        }
	        return true;
        }

        /// <summary>
        /// Returns an empty list when the storage value cannot be parsed, has no asset name, or has
        /// no auxiliary properties.
        /// </summary>
        private static IList<AuxiliaryContent> GetSubtitles(DbMediaContentReference reference, MediaServiceHelperV3 azureMediaServiceHelper)
        {
	        var result = new List<AuxiliaryContent>();
	        var storageValue = MediaServiceStorageValue.Parse(reference.MediaStorageValue);
	        if (storageValue == null) return result;
	        
	        if (string.IsNullOrWhiteSpace(storageValue.AssetName)) return result;
	        var auxiliaryProperties = storageValue.AuxiliaryProperties;
	        if (auxiliaryProperties == null || auxiliaryProperties.Count == 0) return result;
	        foreach (var key in auxiliaryProperties.Keys)
	        {
		        // Each auxiliary entry must carry a "kind"; only captions, subtitles and
		        // descriptions are read, and each result is tagged with its key.
		        var kind = auxiliaryProperties[key]["kind"];
		        if (kind == "captions" || kind == "subtitles" || kind == "descriptions")
		        {
			        var aux = azureMediaServiceHelper.ReadAuxiliaryContent(storageValue, key);
			        aux.Key = key;
			        result.Add(aux);
		        }
	        }
            return result;
        }

        /// <summary>
        /// Skips silently when removal is disabled and only logs in report-only mode. ItemsRemoved
        /// rises only after Delete returns.
        /// </summary>
        private void RemoveVersion(int versionId)
        {
	        if (!Configuration.RemoveOldAzureMediaServiceVersion) return;
            if (Configuration.ReportOnly)
            {
                Log.Info($"Not removing version {versionId}, reporting only");
                return;
            }
            Log.Info($"Removing version {versionId}");
            _mediaVersionService.Delete(versionId);
            Configuration.ItemsRemoved += 1;
        }
    }

    /// <summary>
    /// Holds the job settings and the running counters; the whole object is serialized back through
    /// UpdateConfig after every item.
    /// </summary>
    public class MigrateAzureMediaToPlayBatchJobConfiguration
    {
	    /// <summary>
	    /// Matched against the Id of the active media storages, as is ToPlayStorageId.
	    /// </summary>
	    public int FromAzureMediaStorageId { get; set; }
        public int ToPlayStorageId { get; set; }
        public bool RemoveOldAzureMediaServiceVersion { get; set; }
        public bool ReportOnly { get; set; }
        /// <summary>
        /// Zero or less means no limit on the number of references processed.
        /// </summary>
        public int MaxNoOfRecords { get; set; }
        /// <summary>
        /// Null or empty means all versions; otherwise only references with a listed version id are
        /// kept.
        /// </summary>
        public int[] MediaVersionId { get; set; }
        /// <summary>
        /// Includes skipped, failed and report-only items, not just copied ones.
        /// </summary>
        public int ItemsProcessed { get; set; }
        public int ItemsCopied { get; set; }
        /// <summary>
        /// Total number of media versions removed
        /// </summary>
        public int ItemsRemoved { get; set; }
        /// <summary>
        /// Counts per-item failures plus failed removals of old versions.
        /// </summary>
        public int IssuedWarnings { get; set; }
        /// <summary>
        /// If provided, only the media items are processed
        /// </summary>
        public int[] MediaItemId { get; set; }
    }
}

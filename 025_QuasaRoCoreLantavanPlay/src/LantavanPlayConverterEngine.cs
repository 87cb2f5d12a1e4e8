/*
 * Performs the per-storage conversion work for Lantavan Play. Each public method first parses the
 * reference's stored JSON value to find the asset. A thumbnail is read from the asset through the
 * storage helper, optionally at a trim start time, and passed through ImageConverter. Video yields
 * JSON player data that points at a URL of type application/x-mpegURL. Video requests throw
 * temporary conversion exceptions while the asset or its job is missing, running or faulted.
 * LantavanPlayConverterEngineCache creates one instance per storage.
 */
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Html;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Conversion;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Lantavan.Play.Properties;
using QuasaRo.Core.Util;
using Lantavan.Plus.Play.Common.Data;
using System;
using System.Linq;

namespace QuasaRo.Core.Lantavan.Play
{
	public class LantavanPlayConverterEngine
	{
		private LantavanPlayStorage _storage;
		private readonly IDistributedLockFactory _distributedLockFactory;
		private readonly IMediaContentRepository _mediaContentRepository;
		private readonly IMetadataRepository _metadataRepository;
		private readonly IMetadataDefinitionCache _metadataDefinitionCache;
		private static readonly ILog Log = LogManager.GetLogger(typeof(LantavanPlayConverterEngine));
		internal static readonly double KeyFrameIntervalSeconds = 1;

		public LantavanPlayConverterEngine(LantavanPlayStorage storage)
		{
			_storage = storage;

			_distributedLockFactory = IVObjectFactory.GetInstance<IDistributedLockFactory>();
			_mediaContentRepository = IVObjectFactory.GetInstance<IMediaContentRepository>();
			_metadataRepository = IVObjectFactory.GetInstance<IMetadataRepository>();
			_metadataDefinitionCache = IVObjectFactory.GetInstance<IMetadataDefinitionCache>();
		}

		/// <summary>
		/// The helper is read from the storage on each access rather than copied at construction.
		/// </summary>
		private LantavanPlayHelper Helper => _storage.Helper;

		private IDisposable GetLock(DbMediaContentReference reference)
		{
			var lockName = "msce-" + reference.MediaContentReferenceId;
			return _distributedLockFactory.AcquireLock(lockName, TimeSpan.FromSeconds(3));
		}

		public MediaContent ConvertThumbnail(DbMediaContentReference sourceReference, ThumbnailFormat thumbnailFormat)
		{
			// A failed parse becomes an exception, so later steps can use storageValue without
			// null checks.
			var storageValue = LantavanPlayStorageValue.Parse(sourceReference.MediaStorageValue) ?? throw new QuasaRoCoreException("Failed to parse MediaServiceStorageValue from sourceReference");
			
			double? seconds = null;
			// Only the last TrimEffect counts, and only a start after zero selects a frame;
			// otherwise seconds stays null.
			var trim = thumbnailFormat?.Effects?.LastOrDefault(e => e is TrimEffect) as TrimEffect;
			string trimKey = null;
			if (trim != null && trim.Start > 0)
			{
				seconds = trim.Start;
				// Round to nearest 1/10 second
				seconds = System.Math.Round(seconds.Value, 1);
				// A start of 2.46 rounds to 2.5 and gives "t25", so the id below ends in "-tt25".
				// Without a trim the id ends in "-tumb".
				trimKey = $"t{(int) (seconds * 10)}";
			}

			// A separate id per frame time keeps thumbnails at different trims apart. The "-t"
			// marker is what a tier change clears from the local cache.
			var conversionReference = new DbMediaContentReference
			{
				MediaContentReferenceId = sourceReference.MediaContentReferenceId + "-t"  + (trimKey ?? "umb"),
				ContentType = "image/png",
			};
			
			// The cast throws InvalidCastException if the helper returns another content type.
			var asset = (BinaryHttpMediaContent)Helper.ReadAssetThumbnail(storageValue.AssetId, seconds, conversionReference, MediaContentRequestParameters.LocalStream);
			return ImageConverter.ConvertContent(asset, thumbnailFormat, null);
		}

		public MediaContent ConvertVideo(DbMediaContentReference sourceReference, WebMediaFormat webMediaFormat)
		{
			return GenerateVideoContentFromConvertedSource(sourceReference, webMediaFormat);
		}

		private MediaContent GenerateVideoContentFromConvertedSource(DbMediaContentReference sourceReference, WebMediaFormat webMediaFormat)
		{
			var videoServiceValue = LantavanPlayStorageValue.Parse(sourceReference.MediaStorageValue) ?? throw new QuasaRoCoreException("Failed to parse MediaServiceStorageValue from sourceReference");

			var baseFileName = QuasaRo.Core.Util.MediaNameUtil.GetMediaNameWithoutExtension(sourceReference.Name);

			// Trim is only logged, and the full-length source is returned.
			var trim = webMediaFormat?.Effects?.OfType<TrimEffect>().LastOrDefault();
			if (trim != null)
			{
				Log.Warn($"Trim is not implemented for Lantavan Play, will return original length for source:{sourceReference.MediaContentReferenceId} and trim {trim}");
			}

			// A URL already saved in the storage value wins; otherwise the asset's manifest URL is
			// used.
			var url = videoServiceValue.Url;

			if (string.IsNullOrEmpty(url))
			{
				// A missing asset is reported as temporary and names the job that should produce
				// it.
				var asset = Helper.GetAsset(videoServiceValue.AssetId) ?? throw new TemporaryConversionException($"Asset for {sourceReference.MediaContentReferenceId} is not set. Waiting for job {videoServiceValue.JobId}.");
				if (asset.ManifestUrl != null)
				{
					url = asset.ManifestUrl;
				}
				else
				{
					// Checks run in order: a faulted job is an error; an unfinished job reports
					// progress; a finished job without a manifest is an error.
					if (asset.JobStatus == JobStatus.Faulted)
					{
						throw new TemporaryConversionException($"Video conversion for {sourceReference.MediaContentReferenceId} encountered an error. Please try again later. Job: {videoServiceValue.JobId}.");
					}

					if (asset.JobStatus != JobStatus.Finished)
					{
						// JobProgress is a percentage turned into a fraction, so 40 gives 0.4 and
						// null gives 0.
						throw new TemporaryProgressConversionException(Resources.ConversionInProgress, (asset.JobProgress ?? 0) / 100.0);
					}

					throw new TemporaryConversionException($"Url for {sourceReference.MediaContentReferenceId} is not set. Job {videoServiceValue.JobId}.");
				}
			}

			var mediaPlayerData = new LantavanPlayData()
			{
				Sources = new[]
				{
					new Html5VideoSource()
					{
						Src = url,
						Type = "application/x-mpegURL"
					}
				}
			};

			// The copy of the source reference keeps its data but takes a .json name and type.
			// LastModified falls back to now when DateModified is unset.
			var conversionReference = new DbMediaContentReference(sourceReference)
			{
				Name = baseFileName + ".json",
				ContentType = "application/json",
			};
			return new LantavanPlayContent(conversionReference, mediaPlayerData)
			{
				LastModified = conversionReference.DateModified ?? DateTime.UtcNow
			};
		}

		public MediaContent GetOriginalContent(DbMediaContentReference sourceReference)
		{
			var storageValue = LantavanPlayStorageValue.Parse(sourceReference.MediaStorageValue) ?? throw new QuasaRoCoreException("Failed to parse MediaServiceStorageValue from sourceReference");

			return new LantavanPlayAssetContent(sourceReference, storageValue);
		}
	}
}

/*
 * Runs Azure Media Services encoding for a stored video and turns finished conversions into
 * content. ConvertVideo and ConvertThumbnail both go through WaitForConversionAndGenerateContent.
 * It first reads the conversion state from the reference's storage value without a lock. If that
 * is not enough, it takes a per-reference distributed lock, reloads the reference and checks
 * again, this time allowed to record a finished job. If the conversion is still not ready, it
 * starts a new encoding job, saves the storage value and throws a progress exception. Callers
 * therefore get content or an exception, and a later call polls the job again. The conversion
 * state is kept as MediaServiceStorageValue JSON on the reference, and that JSON is the only thing
 * written back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Azure.Management.Media.Models;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Html;
using QuasaRo.Common.Lib;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Serialization;
using QuasaRo.Core.AzureMediaServices.Properties;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Exceptions;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Conversion;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Service;
using QuasaRo.Core.Util;
using ImageConverter = QuasaRo.Core.Conversion.ImageConverter;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.Rest;
using Microsoft.Rest.Azure.Authentication;

namespace QuasaRo.Core.AzureMediaServices
{
	public class MediaServicesConverterEngine
	{
		/// <summary>
		/// Supplies the helper, tier, requeue timeout and duration check used by every conversion.
		/// </summary>
		private readonly MediaServiceStorage _storage;
		private readonly IDistributedLockFactory _distributedLockFactory;
		private readonly IMediaContentRepository _mediaContentRepository;
		private readonly IMetadataRepository _metadataRepository;
		private readonly IMetadataDefinitionCache _metadataDefinitionCache;

		/// <summary>
		/// Read through the storage on every use, so the engine and its storage always share one
		/// helper.
		/// </summary>
		private MediaServiceHelperV3 Helper => _storage.Helper;

		private static readonly ILog Log = LogManager.GetLogger(typeof(MediaServicesConverterEngine));

		public MediaServicesConverterEngine(MediaServiceStorage storage)
		{
			_storage = storage;
			// Dependencies are resolved once per engine; the engine cache builds one engine per
			// storage type id.
			_distributedLockFactory = IVObjectFactory.GetInstance<IDistributedLockFactory>();
			_mediaContentRepository = IVObjectFactory.GetInstance<IMediaContentRepository>();
			_metadataRepository = IVObjectFactory.GetInstance<IMetadataRepository>();
			_metadataDefinitionCache = IVObjectFactory.GetInstance<IMetadataDefinitionCache>();
		}

		/// <summary>
		/// The key is built from the reference id, so concurrent work on different references does
		/// not contend for the lock; a 3-second wait is passed to the lock factory.
		/// </summary>
		private IDisposable GetLock(DbMediaContentReference reference)
		{
			string key = "msce-" + reference.MediaContentReferenceId;
			return _distributedLockFactory.AcquireLock(key, TimeSpan.FromSeconds(3));
		}

		// Precondition sourceReference has already been proved as nonconverted before a call to this method
		private MediaContent WaitForConversionAndGenerateContent(
			DbMediaContentReference sourceReference,
			Func<AzureMediaServiceConversion, MediaContent> contentGenerator,
			Func<MediaServiceStorageValue, AzureMediaServiceConversion> getConversion,
			Action<MediaServiceStorageValue> startConversion)
		{
			// The first pass reads the caller's copy without locking; a parse failure throws
			// instead of starting a conversion.
			MediaServiceStorageValue msValue = MediaServiceStorageValue.Parse(sourceReference.MediaStorageValue);
			if(msValue == null)
			{
				throw new QuasaRoCoreException("Failed to parse MediaServiceStorageValue from sourceReference");
			}
			var conversion = getConversion(msValue);
			// With canModifyConversionData false, a finished but unrecorded job returns null and
			// falls through to the locked path. A job that is still running throws a progress
			// exception here, so no lock is taken while a job runs.
			var result = GetConvertedContent(conversion, contentGenerator, canModifyConversionData: false);
			if(result != null)
			{
				return result;
			}
			// The lock is released when the using block ends, including when the queued-progress
			// exception below is thrown.
			using(GetLock(sourceReference))
			{
				// The caller's reference may be stale, so it is replaced by the database copy and
				// the decision below uses whatever another lock holder has written.
				string referenceId = sourceReference.MediaContentReferenceId;
				// both valid (if the content have been converted) and invalid cases will get into this block of code, but after the locking mechanism has been applied

				sourceReference = _mediaContentRepository.GetMediaContentReference(referenceId);
				if(sourceReference == null)
				{
					throw new ContentNotFoundException("Media content with id " + referenceId + " was not found");
				}

				// If the converter has finished generating mediaStorageValue, it will have updated the database model, which would be reflected in this
				// version of sourceReference as well
				msValue = MediaServiceStorageValue.Parse(sourceReference.MediaStorageValue);
				if(msValue == null)
				{
					throw new QuasaRoCoreException("Failed to parse MediaServiceStorageValue from sourceReference");
				}
				conversion = getConversion(msValue);

				// In this pass a finished job gets its asset recorded. A failed, cancelled or
				// missing job that is past its timeout has its JobInfo cleared and returns null,
				// which leads to a restart below.
				result = GetConvertedContent(conversion, contentGenerator, canModifyConversionData: true);
				if(result != null)
				{
					// We have GOT the update sourceReference from database, there is no need to get it again for the update
					_mediaContentRepository.UpdateReference(sourceReference.MediaContentReferenceId, source =>
					{
						// The storage value is saved because GetConvertedContent may have set the
						// asset name and populated the storage fields on the conversion.
						source.MediaStorageValue = msValue.ToJson();
					});
					return result;
				}

				// startConversion changes msValue, for example by adding job info, so the save
				// must follow it. If it throws, nothing is saved.
				startConversion(msValue);
				_mediaContentRepository.UpdateReference(sourceReference.MediaContentReferenceId, (source) =>
				{
					source.MediaStorageValue = msValue.ToJson();
				});

				// Include in the message that the conversion just has been started
				throw new TemporaryProgressConversionException(Resources.ConversionQueued, 0);
			}
		}

		private MediaContent WaitForVideoConversionAndGenerateContent(DbMediaContentReference sourceReference, Func<AzureMediaServiceConversion, MediaContent> contentGenerator)
		{
			// Video conversions are looked up by the helper's tier; the second lambda builds the
			// encoding parameters and starts the job.
			return WaitForConversionAndGenerateContent(sourceReference, contentGenerator, value => value.GetConversion(Helper.Tier),
				value =>
				{
					// The constructor values are defaults; each one below is overridden only when
					// the version's system metadata has a value for it.
					var transformConfigParameters = new TransformConfigParameters(new Size(1280, 720), 5000000, 2, 44100, 128000, Helper.Tier)
					{
						// Store information about current key frame interval, to cope with webtools parameter calculation.
						KeyFrameInterval = TimeSpan.FromSeconds(KeyFrameIntervalSeconds)
					};
					var metadata = _metadataRepository.GetByMetadataType(sourceReference.VersionId, MetadataDefinitionTypes.System);
					decimal? duration = GetMetadataDecimalValue(metadata, _metadataDefinitionCache.Duration.MetadataDefinitionId);
					// A missing duration is validated as zero seconds. A validation exception
					// escapes before any job starts, so the storage value stays unchanged.
					_storage.ValidateAvailableConversionDuration(TimeSpan.FromSeconds(decimal.ToDouble(duration ?? 0)));

					int? width = GetMetadataIntValue(metadata, _metadataDefinitionCache.Width.MetadataDefinitionId);
					int? height = GetMetadataIntValue(metadata, _metadataDefinitionCache.Height.MetadataDefinitionId);
					// The original size is set only when both width and height are known.
					if(height != null && width != null)
					{
						transformConfigParameters.OriginalVideoSize = new Size(width.Value, height.Value);
					}

					int? videoBitrate = GetMetadataIntValue(metadata, _metadataDefinitionCache.VideoBitrate.MetadataDefinitionId);
					if(videoBitrate != null)
					{
						transformConfigParameters.VideoBitrate = videoBitrate.Value;
					}
					int? audioBitrate = GetMetadataIntValue(metadata, _metadataDefinitionCache.AudioBitrate.MetadataDefinitionId);
					if(audioBitrate != null)
					{
						transformConfigParameters.AudioBitrate = audioBitrate.Value;
					}
					int? channels = GetMetadataIntValue(metadata, _metadataDefinitionCache.AudioChannels.MetadataDefinitionId);
					if(channels != null)
					{
						transformConfigParameters.AudioChannels = channels.Value;
					}
					int? samplingRate = GetMetadataIntValue(metadata, _metadataDefinitionCache.AudioSamplingRate.MetadataDefinitionId);
					if(samplingRate != null)
					{
						transformConfigParameters.AudioSamplingRate = samplingRate.Value;
					}
					Helper.StartVideoEncodingJob(value, transformConfigParameters);
					// Records the interval actually used so the media information generator can
					// later read it back for the player; with KeyFrameIntervalSeconds = 1.0, it
					// stores 1.0.
					value.GetConversion(Helper.Tier).KeyFrameInterval = transformConfigParameters.KeyFrameInterval.TotalSeconds;
				});
		}

		private MediaContent WaitForThumbnailConversionAndGenerateContent(DbMediaContentReference sourceReference, double timestamp, Func<AzureMediaServiceConversion, MediaContent> contentGenerator)
		{
			// Round it to 1 decimal, to make sure that cached values are reused
			timestamp = Math.Round(timestamp, 1);
			var thumbnailConfigParameters = new ThumbnailConfigParameters(TimeSpan.FromSeconds(timestamp));
			// Thumbnail conversions are keyed by their start time, so for example 12.34 and 12.26
			// both round to 12.3 and share one conversion.
			return WaitForConversionAndGenerateContent(sourceReference, contentGenerator, value => value.GetThumbnailConversion(thumbnailConfigParameters.Start),
				value => Helper.StartThumbnailEncodingJob(value, thumbnailConfigParameters));
		}

		/// <summary>Converts the <see cref="conversion"/> into <see cref="MediaContent"/>. This will not generate a conversion job.
		/// If the conversion have been completed but not read from Azure this will do so here and attach that information to the <see cref="conversion"/></summary>
		/// <param name="conversion">Conversion information from the storage</param>
		/// <param name="contentGenerator">How the content should be generated if the conversion has been completed</param>
		/// <param name="canModifyConversionData">If the conversion data in the storage object and storage is allowed to be modified. This is only true within
		/// <see cref="GetLock"/> locking structure. If false, this method will not check for completed jobs.</param>
		private MediaContent GetConvertedContent(AzureMediaServiceConversion conversion, Func<AzureMediaServiceConversion, MediaContent> contentGenerator,
			bool canModifyConversionData)
		{
			if(conversion == null)
			{
				return null;
			}

			// A conversion with both an asset and a locator is complete, so content is generated
			// even on the unlocked pass.
			if(conversion.AssetName != null && conversion.LocatorUrl != null)
			{
				return contentGenerator(conversion);
			}
			// There is no job yet, or its info was cleared after a failure; null sends the locked
			// caller on to start a new job.
			if(conversion.JobInfo == null)
			{
				return null;
			}
			// Set before throwing to mark failures that should end in a restart; the catch below
			// turns them into a null result.
			bool shouldRequeue = false;
			try
			{
				Job job = Helper.GetJob(conversion.JobInfo);
				// A missing job is treated as restartable at once.
				if(job == null)
				{
					shouldRequeue = true;
					throw new QuasaRoConversionException($"Job {conversion.JobInfo} was not found. Will retry");
				}
				if(job.State == JobState.Canceled)
				{
					// The retry deadline is the job end time, or its last modified time, plus
					// RequeueJobTimeout. For example, with an end time of 10:00 and a 30-minute
					// timeout, at 10:20 the message says to retry in 10 minutes; from 10:30 on,
					// the job is requeued.
					DateTime endTime = (job.EndTime ?? job.LastModified).Add(_storage.RequeueJobTimeout);
					TimeSpan timeoutRemaining = endTime.Subtract(DateTime.UtcNow);
					if(timeoutRemaining <= TimeSpan.Zero)
					{
						shouldRequeue = true;
					}

					throw new QuasaRoConversionException($"Job {conversion.JobInfo} was canceled.{(shouldRequeue ? "" : " Will retry in " + TimeSpanUtil.Format(timeoutRemaining))}");
				}
				// Failed jobs follow the same deadline rule as cancelled ones.
				if(job.State == JobState.Error)
				{
					DateTime endTime = (job.EndTime ?? job.LastModified).Add(_storage.RequeueJobTimeout);
					TimeSpan timeoutRemaining = endTime.Subtract(DateTime.UtcNow);
					if(timeoutRemaining <= TimeSpan.Zero)
					{
						shouldRequeue = true;
					}
					throw new QuasaRoConversionException($"Job {conversion.JobInfo} failed.{(shouldRequeue ? "" : " Will retry in " + TimeSpanUtil.Format(timeoutRemaining))}");
				}
				// Any state other than Finished reports progress; this exception is not requeued
				// and reaches the caller.
				if(job.State != JobState.Finished)
				{
					double progress = Helper.CalculateProgress(job);
					throw new TemporaryProgressConversionException(Resources.ConversionInProgress, progress);
				}
				// The unlocked pass stops here so only the lock holder writes the asset name.
				if(!canModifyConversionData)
				{
					return null;
				}

				// From now on no conversion errors can be thrown unless canModifyConversionData is made true


				if(!(job.Outputs.FirstOrDefault() is JobOutputAsset joa))
				{
					throw new QuasaRoConversionException($"Job {conversion.JobInfo} produced no output assets.");
				}
				// Guards against overwriting an asset name that was recorded for a different job
				// output.
				if(conversion.AssetName != null && conversion.AssetName != joa.AssetName)
				{
					throw new QuasaRoConversionException("Storage value was already updated with another value. Expected null or " + joa.AssetName + " but was " + conversion.AssetName);
				}
				conversion.AssetName = joa.AssetName;
				Helper.PopulateStorageAfterConversion(conversion);
				return contentGenerator(conversion);
			}
			catch(Exception e)
			{
				// Restartable failures return null. Only a lock holder clears JobInfo, so the
				// unlocked pass just falls through to the locked pass. All other exceptions,
				// including progress exceptions, are rethrown.
				if(shouldRequeue)
				{
					if(canModifyConversionData)
					{
						conversion.JobInfo = null;
						Log.Warn("Job failed. Removed job info from conversion to allow retry of conversion " + JsonConverter.Default.Serialize(conversion), e);
					}

					return null;
				}

				throw;
			}
		}

		/// <summary>
		/// Uses the first metadata row with the given definition id and returns null when there is
		/// none.
		/// </summary>
		private static decimal? GetMetadataDecimalValue(IList<DbMetadata> metadata, int metadataDefinitionId)
		{
			decimal? value = null;
			var valueMetadata = metadata.FirstOrDefault(m => m.MetadataDefinitionId == metadataDefinitionId);
			if(valueMetadata != null)
			{
				value = (decimal)valueMetadata.Value;
			}

			return value;
		}

		/// <summary>
		/// Same lookup as GetMetadataDecimalValue, with the value cast to int.
		/// </summary>
		private static int? GetMetadataIntValue(IList<DbMetadata> metadata, int metadataDefinitionId)
		{
			int? value = null;
			DbMetadata valueMetadata = metadata.FirstOrDefault(m => m.MetadataDefinitionId == metadataDefinitionId);
			if(valueMetadata != null)
			{
				value = (int)valueMetadata.Value;
			}

			return value;
		}

		/// <summary>
		/// Used for new video jobs and as the fallback interval in the media information generator.
		/// </summary>
		internal static readonly double KeyFrameIntervalSeconds = 1.0d;


		/// <summary>
		/// The last trim effect with a positive Start selects a frame-at-time thumbnail conversion.
		/// A Start of 0, or no trim at all, takes the thumbnail from the video conversion's asset.
		/// </summary>
		public MediaContent ConvertThumbnail(DbMediaContentReference sourceReference, ThumbnailFormat thumbnailFormat)
		{
			if(thumbnailFormat?.Effects?.LastOrDefault(e => e is TrimEffect) is TrimEffect trimEffect && trimEffect.Start > 0)
			{
				// The thumbnail locator URL is passed as the key, so each thumbnail conversion
				// gets its own in-memory reference id.
				return WaitForThumbnailConversionAndGenerateContent(sourceReference, trimEffect.Start, conversion => ConvertThumbnail(sourceReference, conversion, thumbnailFormat, conversion.LocatorUrl));
			}

			return WaitForVideoConversionAndGenerateContent(sourceReference, conversion => ConvertThumbnail(sourceReference, conversion, thumbnailFormat, null));
		}

		private MediaContent ConvertThumbnail(DbMediaContentReference reference, AzureMediaServiceConversion conversion, ThumbnailFormat thumbnailFormat, string thumbKey)
		{
			// An in-memory reference that is never stored; its id gets "-t" plus the key, or
			// "-tumb" when there is no key.
			DbMediaContentReference sourceReference = new DbMediaContentReference
			{
				MediaContentReferenceId = reference.MediaContentReferenceId + "-t" + (thumbKey ?? "umb"),
				ContentType = "image/png"
			};
			string assetName = conversion.AssetName;

			var mediaContentRequestParameters = MediaContentRequestParameters.LocalStream;
			// Reads the thumbnail blob from the conversion asset as a local stream, casts it to
			// BinaryHttpMediaContent, and lets the image converter apply the requested format.
			return ImageConverter.ConvertContent((BinaryHttpMediaContent)Helper.ReadAssetPrimaryContent(assetName, conversion.ThumbnailBlobNameInConversionAsset, sourceReference, mediaContentRequestParameters), thumbnailFormat, null, false);
		}

		public MediaContent ConvertVideo(DbMediaContentReference sourceReference, WebMediaFormat webMediaFormat)
		{
			return WaitForVideoConversionAndGenerateContent(sourceReference, value => GenerateVideoContentFromConvertedSource(sourceReference, value, webMediaFormat));
		}

		/// <summary>
		/// Produces player JSON content whose manifest points at the full stream, or at a trimmed
		/// filter of it.
		/// </summary>
		private MediaContent GenerateVideoContentFromConvertedSource(DbMediaContentReference sourceReference, AzureMediaServiceConversion conversion, WebMediaFormat webMediaFormat)
		{
			var name = MediaNameUtil.GetMediaNameWithoutExtension(sourceReference.Name);
			AzureMediaPlayerData data = null;
			// Only the last trim effect counts; trimming needs the duration from system metadata
			// and throws without it.
			var trimEffect = webMediaFormat?.Effects?.OfType<TrimEffect>().LastOrDefault();
			if(trimEffect != null)
			{
				decimal? duration = GetMetadataDecimalValue(_metadataRepository.GetByMetadataType(sourceReference.VersionId, MetadataDefinitionTypes.System), _metadataDefinitionCache.Duration.MetadataDefinitionId);
				if(duration == null)
				{
					throw new QuasaRoConversionException("Failed to retrieve duration from video");
				}
				// When the adjusted trim is null, no filter is made and the full stream below is
				// used.
				var effectiveTrimEffect = TrimUtil.AdjustTrimEffectForDuration(trimEffect, (double) duration.Value, 1.0d);
				if(effectiveTrimEffect != null)
				{
					// A filter is created on the asset, and a locator specific to that filter
					// gives the trimmed manifest URL.
					AssetFilter filter = Helper.GetTrimFilter(conversion.AssetName, effectiveTrimEffect);
					string specificLocatorUrl = Helper.GetLocatorUrl(conversion.AssetName, filter.Name);
					data = new AzureMediaPlayerData
					{
						ManifestUrl = Helper.BuildStreamingUrl(specificLocatorUrl)
					};
				}
			}

			if(data == null)
			{
				data = new AzureMediaPlayerData
				{
					ManifestUrl = Helper.BuildStreamingUrl(conversion.LocatorUrl)
				};
			}

			DbMediaContentReference reference = new DbMediaContentReference(sourceReference)
			{
				// Set explicit name and content type here since sourceReference would otherwise use MediaServicesStorage.BrowserStreamableName
				// which is a static object
				Name = name + ".json",
				ContentType = "application/json"
			};
			// LastModified falls back to the current UTC time when the copied reference has no
			// modification date.
			return new AzureMediaPlayerContent(reference, data)
			{
				LastModified = reference.DateModified ?? DateTime.UtcNow
			};
		}

		/// <summary>Get the original content, without any encoding or shaping
		/// NB: This is not a ready method, since in order to call this method, the <see cref="sourceReference"/> MUST
		/// already have been proved converted. This is not yet done, and also not used yet.
		/// </summary>
		public MediaContent GetOriginalContent(DbMediaContentReference sourceReference)
		{
			// Reads only the stored value; this method neither starts nor checks a conversion.
			MediaServiceStorageValue msValue = MediaServiceStorageValue.Parse(sourceReference.MediaStorageValue);
			if(msValue == null)
			{
				throw new QuasaRoCoreException("Failed to parse MediaServiceStorageValue from sourceReference");
			}
			return new MediaServiceAssetContent(sourceReference, msValue);
		}

		/// <summary>
		/// Takes the content type of the last ChangeOutputFormatEffect. Without one, for example
		/// when there are no effects, the result is "application/json", matching the player JSON
		/// content.
		/// </summary>
		public static string CalculateVideoContentType(TransformableFormat videoFormat)
		{
			string contentType = (videoFormat?.Effects?.OfType<ChangeOutputFormatEffect>().LastOrDefault()?.ContentType);

			if(string.IsNullOrEmpty(contentType))
			{
				contentType = "application/json";
			}

			return contentType;
		}
	}
}

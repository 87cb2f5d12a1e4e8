/*
 * Builds media information and player settings for videos kept in an Azure Media Services storage.
 * GenerateOriginalMediaInformation returns original video media only when the unprocessed
 * reference has a storage type id and the shared engine cache yields an engine for that id;
 * otherwise it returns null. UpdateRendererOrDisplayInformationForVideo reads the stored
 * conversion from the version's original reference, writes its key frame interval into the video's
 * player setup JSON, and switches the video to the legacy player renderer.
 */
using System;
using QuasaRo.Common.Data;
using QuasaRo.Common.Html;
using QuasaRo.Common.Serialization;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Analysers;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Conversion;
using QuasaRo.Core.Util;

namespace QuasaRo.Core.AzureMediaServices
{
	[Obsolete("MediaServices is no longer supported. Use Lantavan Play instead")]
	public class MediaServiceMediaInformationGenerator : VideoMediaInformationGeneratorBase<MediaServiceConverter>
	{
		public override Media GenerateOriginalMediaInformation(OriginalMediaInformationRequest request)
		{
			DbMediaContentReference sourceReference = GetNonProcessedReference(request);
			// The null-conditional check sends both a missing reference and a reference without a
			// storage type id to the same null result.
			if(sourceReference?.MediaStorageTypeId == null)
			{
				return null;
			}

			// The cache returns null for storage types that are not a MediaServiceStorage, so this
			// only checks that an engine exists; the engine itself is not used further here.
			var converterEngine = MediaServicesConverterEngineCache.Instance.GetConverterEngine(sourceReference.MediaStorageTypeId.Value);
			if(converterEngine == null)
			{
				return null;
			}
			return CreateOriginalVideoMedia(request, sourceReference);
		}

		public override void UpdateRendererOrDisplayInformationForVideo(Video video, DbMediaContentReference reference, WebMediaFormat format, CorePublishInfo publishInfo)
		{
			DbMediaContentReference originalReference = reference;
			// Conversion data lives in the storage value of the original-format reference, so any
			// other format is swapped for the original of the same version.
			if(reference.MediaFormatId != ApplicationInstanceCache.OriginalFormat.Id)
			{
				originalReference = MediaContentService.GetOriginalMediaContentReference(reference.VersionId);
			}

			// Renderer data that parses is kept, so only KeyFrameInterval is overwritten below;
			// anything unparsable is replaced by default options.
			var setup = AzureMediaPlayerSetupOptions.TryParse(video.RendererData, out var s)
				? s
				: new AzureMediaPlayerSetupOptions();

			if (ApplicationInstanceCache.GetStorage(originalReference.MediaStorageTypeId) is MediaServiceStorage mediaServicesStorage)
			{
				var value = MediaServiceStorageValue.Parse(originalReference.MediaStorageValue);
				var conversion = value.GetConversion(mediaServicesStorage.Tier);
				// With no conversion stored for the storage's tier yet, the engine constant is
				// used, which is 1 second.
				setup.KeyFrameInterval = conversion != null
					? conversion.KeyFrameInterval.GetValueOrDefault(2) // Will only be null the first time a conversion is run with an old converter engine DLL that did not store the key frame interval in the value
					: MediaServicesConverterEngine.KeyFrameIntervalSeconds;
			}

			video.RendererData = setup.ToJson();
			video.RendererId = LegacyAzureMediaPlayerEmbedMediaRenderer.RendererId;
		}
	}
}

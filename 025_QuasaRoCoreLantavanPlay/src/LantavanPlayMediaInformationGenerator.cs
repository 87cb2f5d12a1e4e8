/*
 * Supplies media information and renderer settings for videos whose original lives in Lantavan
 * Play storage. Original media information is produced only when the unprocessed reference has a
 * storage type with a cached converter engine. Renderer updates keep any parseable renderer
 * options, set the key frame interval from the original's storage value, and assign both renderer
 * ids.
 */
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Html;
using QuasaRo.Core.Common.Analysers;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Conversion;

namespace QuasaRo.Core.Lantavan.Play
{
    public class LantavanPlayMediaInformationGenerator : VideoMediaInformationGeneratorBase<LantavanPlayConverter>
    {
        public override Media GenerateOriginalMediaInformation(OriginalMediaInformationRequest request)
        {
            var reference = this.GetNonProcessedReference(request);
            // A null result means no media information for this request.
            if (reference == null || !reference.MediaStorageTypeId.HasValue) return null;

            var converterEngine = LantavanPlayConverterEngineCache.Instance.GetConverterEngine(reference.MediaStorageTypeId.Value);
            if (converterEngine == null) return null;

            return this.CreateOriginalVideoMedia(request, reference);
        }

        public override void UpdateRendererOrDisplayInformationForVideo(Video video, Core.Common.DbEntities.DbMediaContentReference reference, WebMediaFormat format, CorePublishInfo publishInfo)
        {
            var originalReference = reference;
            // A derived format's reference is swapped for the original of the same version,
            // because the storage type and value are read from the original.
            if (reference.MediaFormatId != ApplicationInstanceCache.OriginalFormat.Id)
            {
                originalReference = MediaContentService.GetOriginalMediaContentReference(reference.VersionId);
            }

            // Renderer data that cannot be parsed is replaced by default options. Valid options
            // are kept and only amended below.
            if (!LantavanPlaySetupOptions.TryParse(video.RendererData, out var playOptions))
            {
                playOptions = new LantavanPlaySetupOptions();
            }

            if (ApplicationInstanceCache.GetStorage(originalReference.MediaStorageTypeId) is LantavanPlayStorage)
            {
                var storageValue = LantavanPlayStorageValue.Parse(originalReference.MediaStorageValue);
                // Applies only to Lantavan Play storage. A stored value without an interval gets 2.
                playOptions.KeyFrameInterval = storageValue.KeyFrameInterval ?? 2;
            }

            // RendererId gets the legacy embed renderer and DirectRendererId the Lantavan Play
            // renderer.
            video.RendererData = playOptions.ToJson();
            video.RendererId = LegacyAzureMediaPlayerEmbedMediaRenderer.RendererId;
            video.DirectRendererId = LantavanPlayMediaRenderer.RendererId;
        }
    }
}

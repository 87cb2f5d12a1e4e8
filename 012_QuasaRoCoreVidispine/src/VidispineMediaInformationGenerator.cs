/*
 * Produces media information for video held in Vidispine storage and fills the render data that
 * the HTML5 video renderer reads. GenerateOriginalMediaInformation returns null unless three
 * things hold: the reference has a storage type id, a cached converter engine exists for it, and
 * that engine can read the content. UpdateRendererOrDisplayInformationForVideo merges new keys
 * into the video's existing render data. It adds a poster key built from a thumbnail format. When
 * the caller's format does not already fix an output format, it also adds one source for each of
 * mp4 and webm.
 */
using QuasaRo.Core.Conversion;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Analysers;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Html;

using System.Collections.Generic;
using System.Linq;


namespace QuasaRo.Core.Vidispine {

    public class VidispineMediaInformationGenerator : VideoMediaInformationGeneratorBase<VidispineConverter> {

        public override Media GenerateOriginalMediaInformation(OriginalMediaInformationRequest request) {
            DbMediaContentReference reference = GetNonProcessedReference(request);
            // A missing reference, or one without a storage type id, stops here, so the
            // MediaStorageTypeId.Value read below always has a value.
            if (reference?.MediaStorageTypeId == null) {
                return null;
            }

            VidispineConverterEngine converterEngine = VidispineConverterEngineCache.GetConverterEngine(reference.MediaStorageTypeId.Value, ServiceFactory);
            if (converterEngine == null) {
                return null;
            }

            if (!converterEngine.CanReadContent(reference)) {
                Log.Warn("Vidispine type not handled by this converter.");
                return null;
            }

            return CreateOriginalVideoMedia(request, reference);
        }

        public override void UpdateRendererOrDisplayInformationForVideo(Video video, DbMediaContentReference reference, WebMediaFormat format, CorePublishInfo publishInfo) {
            RenderContext context = new RenderContext();
            // Existing renderer data is imported first, so keys not set below survive the export
            // at the end.
            context.ImportRenderData(video.RendererData);

            video.RendererId = Html5VideoRenderer.RendererId;

            ThumbnailFormat thumbnailFormat = new ThumbnailFormat() {
                MediaFormatOutputType = MediaFormatOutputTypes.AutoNonAlpha
            };

            //However, if we pass a specific format, we want to make sure we copy over the effects.
            if (format != null) {
                //But, only the resize and trim should be applicable
                thumbnailFormat.Effects.AddRange(format.Effects.Where(e => e is ResizeEffect || e is TrimEffect).ToList());
            }

            // The poster key comes from the thumbnail format, so it carries only the resize and
            // trim effects taken from the caller's format.
            string mediaKeyAndName = GetMediaKeyAndName(reference, thumbnailFormat, publishInfo);
            context.Set("posterMediaKeyAndName", mediaKeyAndName);

            // If the caller's format already forces an output format, no sources are added, and
            // any videoSources value that was imported stays as it was.
            if (format == null || !format.Effects.OfType<ChangeOutputFormatEffect>().Any()) {
                //Create some versions too
                string[] types = {
                    "video/mp4",
                    "video/webm",
                };

                List<Html5VideoSource> sources = new List<Html5VideoSource>();
                foreach (string type in types) {
                    VideoFormat videoFormat = new VideoFormat() {
                        Effects = {
                            new ChangeOutputFormatEffect(type)
                        }
                    };

                    //However, if we pass a specific format, we want to make sure we copy over the effects.
                    if (format != null) {
                        // The caller's effects follow the container's ChangeOutputFormatEffect.
                        // With a caller resize, this gives two sources, mp4 with the resize and
                        // webm with the resize.
                        videoFormat.Effects.AddRange(format.Effects);
                    }


                    string mediaInformationKeyAndName = GetMediaKeyAndName(reference, videoFormat, publishInfo);


                    sources.Add(new Html5VideoSource {
                        Type = type,
                        MediaKeyAndName = mediaInformationKeyAndName
                    });
                }

                context.Set("videoSources", sources);
            }

            // The context is a new local object, so without this export the poster and sources set
            // above would be lost.
            video.RendererData = context.ExportRenderData();
        }
    }
}

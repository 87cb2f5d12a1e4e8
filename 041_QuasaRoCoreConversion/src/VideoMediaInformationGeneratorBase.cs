/*
 * Builds the media objects (an Image or a Video) that describe a video's converted renditions and
 * its original upload, as a plugin generic over the converter type it serves. Init must run first
 * because it fills every service and cache the other methods read.
 * GenerateConvertedMediaInformation takes media already on the content reference or creates new
 * media, seeds it with the original's width and height from stored metadata, then lets the
 * converter apply the requested format. Subclasses implement the two abstract members and use the
 * protected helpers to find unprocessed references, build original Video objects and compute
 * URL-encoded media keys.
 */
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Html;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Analysers;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Util;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Image = QuasaRo.Common.Data.Image;
using IMediaContentService = QuasaRo.Core.Common.Services.IMediaContentService;
using IMediaFormatService = QuasaRo.Core.Common.Services.IMediaFormatService;
using IMediaService = QuasaRo.Core.Common.Services.IMediaService;

namespace QuasaRo.Core.Conversion
{
    /// <summary>
    /// A request is handled only when its converter is a TConverter; otherwise the converted-media
    /// method returns null.
    /// </summary>
    public abstract class VideoMediaInformationGeneratorBase<TConverter> : IMediaInformationGenerator2, ICorePlugin where TConverter : class, IMediaConverter3
    {
        /// <summary>
        /// Null until Init runs; GetMediaKeyAndName uses both fields.
        /// </summary>
        protected IMediaFormatService MediaFormatService;
        protected IMediaContentService MediaContentService;
        public abstract Media GenerateOriginalMediaInformation(OriginalMediaInformationRequest request);
        /// <summary>
        /// Called with the requested WebMediaFormat for converted output and with a null format by
        /// CreateOriginalVideoMedia, so implementations must accept a null format.
        /// </summary>
        public abstract void UpdateRendererOrDisplayInformationForVideo(Video video, DbMediaContentReference reference, WebMediaFormat format, CorePublishInfo publishInfo);

        protected IMetadataDefinitionCache MetadataDefinitionCache { get; private set; }
        protected IApplicationInstanceCache ApplicationInstanceCache { get; private set; }
        protected IMediaService MediaService { get; private set; }
        protected IServiceFactory ServiceFactory { get; private set; }
        protected ILog Log { get; }


        protected VideoMediaInformationGeneratorBase()
        {
            // GetType() returns the runtime subclass, so each concrete generator logs under its
            // own name.
            Log = LogManager.GetLogger(GetType());
        }

        public virtual void Init(IServiceFactory serviceFactory)
        {
            ServiceFactory = serviceFactory;
            // The metadata cache and the application instance cache come from the global
            // container, while the three media services come from the supplied factory.
            MetadataDefinitionCache = IVObjectFactory.GetInstance<IMetadataDefinitionCache>();
            MediaService = serviceFactory.GetService<IMediaService>();
            MediaFormatService = serviceFactory.GetService<IMediaFormatService>();
            MediaContentService = serviceFactory.GetService<IMediaContentService>();
            ApplicationInstanceCache = IVObjectFactory.GetInstance<IApplicationInstanceCache>();
        }

        public Media GenerateConvertedMediaInformation(ConvertedMediaInformationRequest request)
        {
            // The converter check comes before the format check, so a request for another
            // converter returns null without ever throwing.
            if (!(request.Converter is TConverter converter) || request.Reference == null)
            {
                return null;
            }

            if (request.Format == null)
            {
                throw new QuasaRoCoreException("Missing format from request");
            }

            // With publish info the reference's Media is reused; without it, its PublishedMedia is
            // reused. Either may be null, in which case a new object is created below.
            var media = request.CorePublishInfo != null ? request.Reference.Media : request.Reference.PublishedMedia;
            // Yields Size.Empty (0 x 0) when the original lacks usable width or height metadata.
            var videoSize = GetOriginalVideoSize(request.OriginalMedia.Id);

            switch (request.Format)
            {
                case ThumbnailFormat thumbnailFormat:
                    {
                        // Existing media that is not an Image is not reused; a fresh Image
                        // replaces it.
                        var result = media as Image ?? new Image();
                        result.ContentType = request.Reference.ContentType;
                        MediaRenderer.SetDefaultRenderer(result);
                        // The original dimensions are set before ApplyFormatOnMedia, so the
                        // converter receives them as starting values.
                        result.Width = videoSize.Width;
                        result.Height = videoSize.Height;

                        converter.ApplyFormatOnMedia(thumbnailFormat, result);
                        Log.Debug($"Thumbnail format Width:{result.Width}, Height:{result.Height}");
                        return result;
                    }

                case WebMediaFormat webMediaFormat:
                    {
                        var result = media as Video ?? new Video();
                        UpdateRendererOrDisplayInformationForVideo(result, request.Reference, webMediaFormat, request.CorePublishInfo);
                        result.Width = videoSize.Width;
                        result.Height = videoSize.Height;
                        converter.ApplyFormatOnMedia(webMediaFormat, result);
                        Log.Debug($"Video format Width:{result.Width}, Height:{result.Height}");
                        return result;
                    }
                default:
                    // Any other format type is only logged and falls through to the null return
                    // below.
                    Log.Debug($"Unhandled format type:{request.Format.GetType()}");
                    break;
            }

            return null;
        }

        /// <summary>
        /// Loads the media item with its width and height metadata populated and returns Size.Empty
        /// unless both are integer metadata with positive values; for example 1920 and 0 give
        /// Size.Empty. Query failures are logged and rethrown.
        /// </summary>
        protected Size GetOriginalVideoSize(int mediaId)
        {
            try
            {
                var widthMetadataQuery = new MetadataQuery { Filter = { MetadataDefinitionId = MetadataDefinitionCache.Height.MetadataDefinitionId } };
                var heightMetadataQuery = new MetadataQuery { Filter = { MetadataDefinitionId = MetadataDefinitionCache.Width.MetadataDefinitionId } };
                var originalMediaQuery = new MediaItemQuery
                {
                    Filter = { Id = new List<int> { mediaId } },
                    Populate =
                    {
                        Metadata = { heightMetadataQuery, widthMetadataQuery }
                    }
                };
                // No matching media item makes mediaItem null, which leads to Size.Empty.
                var mediaItem = MediaService.Find(originalMediaQuery).FirstOrDefault();
                var originalMediaWidth = mediaItem?.Metadata?.FirstOrDefault(x => x.MetadataDefinitionId == MetadataDefinitionCache.Width.MetadataDefinitionId) as MetadataInteger;
                var originalMediaHeight = mediaItem?.Metadata?.FirstOrDefault(x => x.MetadataDefinitionId == MetadataDefinitionCache.Height.MetadataDefinitionId) as MetadataInteger;

                if (originalMediaHeight == null || originalMediaWidth == null || originalMediaHeight.IntegerValue == null || originalMediaWidth.IntegerValue == null || originalMediaHeight.IntegerValue <= 0 || originalMediaWidth.IntegerValue <= 0)
                {
                    return Size.Empty;
                }

                return new Size(originalMediaWidth.IntegerValue.Value, originalMediaHeight.IntegerValue.Value);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the reference only while it has no media yet for the relevant state (Media with
        /// publish info, PublishedMedia without it). It returns null when the request has no
        /// reference or when that media already exists.
        /// </summary>
        protected DbMediaContentReference GetNonProcessedReference(OriginalMediaInformationRequest request)
        {
            var reference = request.Reference;

            if (reference == null)
            {
                return null;
            }

            var media = request.CorePublishInfo != null ? reference.Media : reference.PublishedMedia;

            return media != null ? null : reference;
        }

        protected Video CreateOriginalVideoMedia(OriginalMediaInformationRequest request, DbMediaContentReference reference)
        {
            var result = new Video();
            UpdateRendererOrDisplayInformationForVideo(result, reference, null, request.CorePublishInfo);

            // When a definition is absent from the cache, that dimension keeps the Video's default
            // value. A missing metadata value reads as 0.
            if (MetadataDefinitionCache.Width != null)
            {
                result.Width = request.Metadata.GetMetadataValue<int>(MetadataDefinitionCache.Width.MetadataDefinitionId, null, 0);
            }
            if (MetadataDefinitionCache.Height != null)
            {
                result.Height = request.Metadata.GetMetadataValue<int>(MetadataDefinitionCache.Height.MetadataDefinitionId, null, 0);
            }

            return result;
        }

        /// <summary>
        /// Resolves the saved format, then gets or creates the version's content reference for it.
        /// With publish info the key becomes the published reference id and name, such as
        /// 42/clip.mp4, and it is URL-encoded before being returned.
        /// </summary>
        public virtual string GetMediaKeyAndName(DbMediaContentReference reference, MediaFormatBase format, CorePublishInfo publishInfo)
        {
            var formatQuery = new MediaFormatQuery { Filter = { Format = format } };
            // Single() throws unless exactly one saved format matches the given format.
            var savedFormat = MediaFormatService.Find(formatQuery).Single();
            var dbRef = MediaContentService.GetOrCreateMediaVersionContentReference(reference.VersionId, savedFormat.Id, publishInfo);
            var mediaKey = dbRef.MediaKeyAndName;

            if (publishInfo != null)
            {
                mediaKey = dbRef.PublishedMediaContentReferenceId + "/" + dbRef.Name;
            }

            mediaKey = MediaUrlUtil.UrlEncodeMediaKeyAndName(mediaKey);

            return mediaKey;
        }
    }
}

/*
 * Builds media information for YouTube-stored items from fixed values rather than by inspecting
 * any file. Each method returns null unless the request involves the YouTube storage or the
 * YouTube converter. Originals are described as a Video with the fixed video size, the YouTube
 * content type and the YouTube renderer. For converted media, thumbnails become an Image at the
 * fixed thumbnail size and web media formats become a Video at the fixed video size; the format is
 * then applied through the converter. Any other format gives null.
 */
using QuasaRo.Common.Data;
using QuasaRo.Common.Html;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Analysers;
using QuasaRo.Core.Common.Storage;

namespace QuasaRo.Core.YouTube
{
    public class YouTubeMediaInformationGenerator : IMediaInformationGenerator2, ICorePlugin
    {
        public void Init(IServiceFactory serviceFactory)
        {
        }

        public Media GenerateOriginalMediaInformation(OriginalMediaInformationRequest request)
        {
            if (!(request.MediaStorage is Storage.YouTubeMediaStorage))
            {
                return null;
            }

            return new Video
            {
                Width = YouTubeConverter.VideoOriginalSize.Width,
                Height = YouTubeConverter.VideoOriginalSize.Height,
                ContentType = YouTubeContent.YouTubeContentType,
                RendererId = YouTubeRenderer.RendererId,
            };
        }

        public Media GenerateConvertedMediaInformation(ConvertedMediaInformationRequest request)
        {
            if (!(request.Converter is YouTubeConverter))
            {
                return null;
            }

            if (request.Format is ThumbnailFormat)
            {
                // If the reference already has an Image, it is updated in place; otherwise a new
                // one is created.
                var image = request.Reference.Media as Image ?? new Image();
                image.Width = YouTubeConverter.ThumbnailOriginalSize.Width;
                image.Height = YouTubeConverter.ThumbnailOriginalSize.Height;
                image.ContentType = request.Reference.ContentType;

                // The renderer and original dimensions are set first, so ApplyFormatOnMedia starts
                // from the full thumbnail size.
                MediaRenderer.SetDefaultRenderer(image);
                request.Converter.ApplyFormatOnMedia(request.Format, image);

                return image;
            }

            if (request.Format is WebMediaFormat)
            {
                // If the reference already has a Video, it is updated in place; otherwise a new
                // one is created before the format is applied.
                var video = request.Reference.Media as Video ?? new Video();
                video.Width = YouTubeConverter.VideoOriginalSize.Width;
                video.Height = YouTubeConverter.VideoOriginalSize.Height;
                video.ContentType = request.Reference.ContentType;
                video.RendererId = YouTubeRenderer.RendererId;
                request.Converter.ApplyFormatOnMedia(request.Format, video);

                return video;
            }
            return null;
        }
    }
}

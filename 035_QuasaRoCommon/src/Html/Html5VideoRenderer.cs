/*
 * Renders a plain HTML5 video element with no player script. It sets a poster, size and playback
 * flags from the context. It adds one source child per resolvable entry of the videoSources list,
 * or a single source built from Url and ContentType when that list is missing or empty, and ends
 * with encoded fallback text. Render and GetResourceList are virtual, so subclasses can change the
 * markup or add resources.
 */
namespace QuasaRo.Common.Html
{
    using System;
    using System.Collections.Generic;

    public class Html5VideoRenderer : IMediaRenderer
    {
        public const string RendererId = "17733ABF-0D07-4F78-BBCB-D81EB5AC9F05";

        public const string PosterMediaKeyAndNameKey = "posterMediaKeyAndName";

        public const string PosterUrlKey = "posterUrl";

        public const string VideoSourcesKey = "videoSources";

        /// <summary>
        /// The default text for unsupported browsers with no <see cref="IvMediaRenderContext.NotSupportedText"/> set explicitly.
        /// </summary>
        public const string NotSupportedText = "Your browser does not support the video tag.";

        public string Id => RendererId;

        public virtual string Render(RenderContext context)
        {
            var tag = new HtmlTagWriter("video");
            tag.SetStandardAttributes(context);

            // The poster is chosen in this order: the Poster key, then the posterUrl key, then a
            // media endpoint URL built from posterMediaKeyAndName. If all are empty, no poster
            // attribute is written.
            var poster = context.Get(ContextKey.Poster) ?? GetMediaEndpointUrl(context, context.Get(PosterUrlKey), context.Get(PosterMediaKeyAndNameKey));

            if (!string.IsNullOrWhiteSpace(poster))
            {
                tag.SetIfExists("poster", poster);
            }

            tag.SetIfExists("width", context.Get(ContextKey.Width));
            tag.SetIfExists("height", context.Get(ContextKey.Height));

            // Controls default to on, while autoplay, loop and muted default to off.
            if (context.Get(ContextKey.Controls, true))
            {
                tag.SetAttribute("controls");
            }

            if (context.Get(ContextKey.Autoplay, false))
            {
                tag.SetAttribute("autoplay");
            }

            tag.SetAttribute("preload", "metadata");

            if (context.Get(ContextKey.Loop, false))
            {
                tag.SetAttribute("loop");
            }

            if (context.Get(ContextKey.Muted, false))
            {
                tag.SetAttribute("muted");
            }

            var videoSources = context.Get<IList<Html5VideoSource>>(VideoSourcesKey, null);

            // Entries whose Src and MediaKeyAndName are both empty are skipped, so a non-empty
            // list can still produce no source child. The Url fallback below is used only when the
            // list is absent or empty.
            if (videoSources is not null && videoSources.Count > 0)
            {
                foreach (var videoSource in videoSources)
                {
                    var url = GetMediaEndpointUrl(context, videoSource.Src, videoSource.MediaKeyAndName);

                    if (!string.IsNullOrEmpty(url))
                    {
                        var source = tag.AppendChild("source", HtmlClosingTag.None);
                        source.SetAttribute("src", url);
                        source.SetAttribute("type", videoSource.Type);
                    }
                }
            }
            else
            {
                var source = tag.AppendChild("source", HtmlClosingTag.None);
                source.SetAttribute("src", context.Get(ContextKey.Url));
                source.SetAttribute("type", context.Get(ContextKey.ContentType));
            }

            var notSupportedText = context.Get<string>("NotSupportedText", NotSupportedText);
            tag.AppendText(notSupportedText);

            return tag.ToString();
        }

        /// <summary>
        /// A direct URL wins. Otherwise the context turns the key-and-name into an endpoint URL,
        /// and null comes back when both are empty.
        /// </summary>
        private string GetMediaEndpointUrl(RenderContext context, string url, string mediaKeyAndName)
        {
            if (!string.IsNullOrEmpty(url))
            {
                return url;
            }

            return !string.IsNullOrEmpty(mediaKeyAndName) ? context.CreateMediaEndpointUrl(mediaKeyAndName) : null;
        }

        public virtual IList<RenderResource> GetResourceList()
        {
            return null;
        }
    }
}

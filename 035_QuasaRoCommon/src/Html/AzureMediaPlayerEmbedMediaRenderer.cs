/*
 * Builds an iframe that embeds the player page. Setup options read from the context become a query
 * string appended to the context's embed URL. A border-less default style is filled in when none
 * is given, and fullscreen (plus autoplay when enabled) is granted through the allow attribute.
 * DirectMediaRendererId links this renderer to the one that emits the video element itself.
 */
namespace QuasaRo.Common.Html
{
    using System;
    using System.Collections.Generic;

    using QuasaRo.Common.Lib.Collections;

    using Newtonsoft.Json;

    [Obsolete("Azure Media Player is no longer supported. Use Lantavan Play Media Player instead")]
    public class AzureMediaPlayerEmbedMediaRenderer : IEmbeddedMediaRenderer
    {
        [Obsolete("Use LegacyAzureMediaPlayerEmbedMediaRenderer.RendererId instead")]
        public const string RendererId = "BF2B805A-597A-4D46-87CA-90F3C9B9B50C";

        private const string DefaultStyle = "border: 0;";

        public string Id => RendererId;

        public string DirectMediaRendererId => AzureMediaPlayerMediaRenderer.RendererId;

        public IList<RenderResource> GetResourceList()
        {
            return null;
        }

        public string Render(RenderContext context)
        {
            var tag = new HtmlTagWriter("iframe");
            var options = AzureMediaPlayerSetupOptions.Create(context);
            var query = options.ToNameValueCollection().ToQuery();
            var url = context.CreateEmbedUrl();

            if (!string.IsNullOrEmpty(query))
            {
                url += "?" + query;
            }

            // The default style has to be written into the context before SetStandardAttributes
            // runs, because that call is what turns it into the style attribute.
            if (string.IsNullOrEmpty(context.Get(ContextKey.Style)))
            {
                context.Set(ContextKey.Style, DefaultStyle);
            }

            tag.SetStandardAttributes(context);
            tag.SetIfExists("width", context.Get(ContextKey.Width));
            tag.SetIfExists("height", context.Get(ContextKey.Height));
            tag.SetIfExists("src", url);
            tag.SetAttribute("allowfullscreen");
            // With Autoplay on, the allow value becomes "fullscreen *;autoplay".
            var allow = "fullscreen *";

            if (options.Autoplay)
            {
                allow += ";autoplay";
            }

            tag.SetAttribute("allow", allow);

            return tag.ToString();
        }
    }
}
